/*
 * Serves job performance rows from the shared StubDataSource in place of a database.
 * GetPropertySummary lists the values a filter can offer for one JobPerformance property.
 * GetJobPerformanceData narrows the rows to a last-run window, then passes each filter to
 * StubUtils with the two private matchers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Melretro.SQLEnterpriseJobManager.Common.Helpers;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO.Stub
{
	public class JobPerformanceDAOStub : IJobPerformanceDAO
	{
		public IList<FilterTuple> GetPropertySummary(string stringProperty)
		{
			if (string.IsNullOrEmpty(stringProperty))
			{
				throw new DAOException(Messages.FilterInvalidProperty);
			}

			// Only the first letter is raised, so "lastRunDate" finds LastRunDate; the rest must
			// match the property name exactly, or DAOException follows.
			var property = typeof(JobPerformance).GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));
			if (property == null)
			{
				throw new DAOException(Messages.FilterJobsInvalidProperty);
			}

			IEnumerable<FilterTuple> filter;

			// An Instance-typed property offers every known instance, whether or not a row uses
			// it, keyed by its id in invariant digits, which is what the matchers compare.
			if (property.PropertyType == typeof(Instance))
			{
				filter = StubDataSource.Instance.Instances.Select(i => new FilterTuple(i.Id.ToString(CultureInfo.InvariantCulture), i.Name));
			}
			else
			{
				// Other properties give one tuple per distinct non-null value, its ToString text
				// as both key and label.
				filter = StubDataSource.Instance.JobPerformance
					.Where(j => property.GetValue(j, null) != null)
					.GroupBy(j => property.GetValue(j, null))
					.Select(g => new FilterTuple(g.Key.ToString(), g.Key.ToString()));
			}

			return filter.ToList();
		}

		public PaginationWrapper<JobPerformance> GetJobPerformanceData(DateTime startDateTime, DateTime endDateTime, IList<FilterProperty> filterBy)
		{
			var jobsPerformanceData = StubDataSource.Instance.JobPerformance;
			PaginationWrapper<JobPerformance> paginated = null;

			if (jobsPerformanceData != null)
			{
				// Both window ends are inclusive. The result is a new list, so the source
				// collection itself is not narrowed.
				jobsPerformanceData = jobsPerformanceData.Where(j => j.LastRunDate >= startDateTime && j.LastRunDate <= endDateTime).ToList();
				if (filterBy != null)
				{
					var filterMethods = new Dictionary<string, Func<object, IEnumerable<FilterTuple>, bool>>
					{
						{"equals", ListElementsAreEqualToJobPerformanceProperty},
						{"like", ListElementsContainsJobPerformanceProperty}
					};

					foreach (var filterProperty in filterBy)
					{
						// Any casing of "name" (the job name filter offered) is the JobName property;
						// other property names pass through unchanged.
						if (filterProperty.Property.ToLower().Equals("name"))
						{
							// This changes the caller's FilterProperty, which keeps "JobName"
							// after the call.
							filterProperty.Property = "JobName";
						}
						jobsPerformanceData = StubUtils.Instance.FilterList(jobsPerformanceData, filterProperty, filterMethods);
					}
				}
				// Total is the filtered count, and the whole filtered list is wrapped without
				// paging.
				var total = jobsPerformanceData.Count;
				paginated = new PaginationWrapper<JobPerformance>(jobsPerformanceData, total);
			}

			return paginated;
		}

		/// <summary>
		/// An Instance matches by id, an enum by its integer value, a bool as "1" or "0", and
		/// anything else by ToString; null never matches, and true matches the key "1".
		/// </summary>
		bool ListElementsAreEqualToJobPerformanceProperty(object value, IEnumerable<FilterTuple> list)
		{
			if (value is Instance)
			{
				var instanceProperty = value as Instance;
				return list.Any(valuePair => valuePair.Key.Equals(instanceProperty.Id.ToString(CultureInfo.InvariantCulture)));
			}

			if (value != null && value.GetType().IsEnum)
			{
				return list.Any(valuePair => valuePair.Key.Equals(((int)value).ToString(CultureInfo.InvariantCulture)));
			}

			if (value is bool)
			{
				return list.Any(valuePair => valuePair.Key.Equals(Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture)));
			}

			return value != null && list.Any(valuePair => valuePair.Key.Equals(value.ToString()));
		}

		/// <summary>
		/// Substring form, except that an Instance matches on its name: the key "1" matches enum
		/// value 12.
		/// </summary>
		bool ListElementsContainsJobPerformanceProperty(object value, IEnumerable<FilterTuple> list)
		{
			if (value is Instance)
			{
				var instanceProperty = value as Instance;
				return list.Any(valuePair => instanceProperty.Name.Contains(valuePair.Key));
			}

			if (value != null && value.GetType().IsEnum)
			{
				return list.Any(valuePair => ((int)value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key));
			}

			if (value is bool)
			{
				return list.Any(valuePair => Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture).Contains(valuePair.Key));
			}

			return value != null && list.Any(valuePair => value.ToString().Contains(valuePair.Key));
		}
	}
}
