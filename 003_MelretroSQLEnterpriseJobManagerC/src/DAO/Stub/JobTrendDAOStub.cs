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
	public class JobTrendDAOStub : IJobTrendDAO
	{
		/// <summary>
		/// Same summary rules as the performance stub, applied to JobTrend properties.
		/// </summary>
		public IList<FilterTuple> GetPropertySummary(string stringProperty)
		{
			if (string.IsNullOrEmpty(stringProperty))
			{
				throw new DAOException(Messages.FilterInvalidProperty);
			}

			var property = typeof(JobTrend).GetProperty(StringHelper.Instance.FirstCharToUpper(stringProperty));
			if (property == null)
			{
				throw new DAOException(Messages.FilterJobsInvalidProperty);
			}

			IEnumerable<FilterTuple> filter;

			if (property.PropertyType == typeof(Instance))
			{
				filter = StubDataSource.Instance.Instances.Select(i => new FilterTuple(i.Id.ToString(CultureInfo.InvariantCulture), i.Name));
			}
			else
			{
				filter = StubDataSource.Instance.JobTrend
					.Where(j => property.GetValue(j, null) != null)
					.GroupBy(j => property.GetValue(j, null))
					.Select(g => new FilterTuple(g.Key.ToString(), g.Key.ToString()));
			}

			return filter.ToList();
		}

		/// <summary>
		/// Only the start time and job id narrow the history records; duration, instance and trend
		/// type are ignored. Copies into a new list, so callers can change it without touching the
		/// shared source.
		/// </summary>
		public IList<JobHistoyRecord> GetJobTrendDuration(Duration duration, DateTime startDateTime, int jobId, int instanceId, JobTrendType trendType)
		{
			// Run equal to startDateTime is included.
			IList<JobHistoyRecord> trends = new List<JobHistoyRecord>(StubDataSource.Instance.JobHistoryRecord.Where(jobTrends => jobTrends.Run >= startDateTime && jobTrends.JobId == jobId));
			return trends;
		}

		/// <summary>
		/// Exact match: instance by id, enum by integer, bool as 1 or 0. Null never matches.
		/// </summary>
		bool ListElementsAreEqualToJobTrendProperty(object value, IEnumerable<FilterTuple> list)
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
		/// Substring match on the same forms; an instance key must occur within its name.
		/// </summary>
		bool ListElementsContainsJobTrendProperty(object value, IEnumerable<FilterTuple> list)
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

		/// <summary>
		/// Throws, so trend paging cannot be exercised against this stub.
		/// </summary>
		public PaginationWrapper<JobTrend> GetJobTrendData(int breakType, int trendType, DateTime startDateTime, IList<FilterProperty> filterBy)
		{
			throw new NotImplementedException();
		}
	}
}
