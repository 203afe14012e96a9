/*
 * Decides whether one alert rule matches one object. Each enabled rule configuration reads a
 * property path from the object by reflection, turns it into text and tests it against the
 * configured value with an equals, SQL LIKE style or integer range test, negated for Exclude
 * actions. Results are grouped by property name, and the rule matches only when every group has at
 * least one passing test. Configurations on the same property are therefore ORed, while different
 * properties are ANDed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.Services.Digester
{
    /// <summary>
    /// Outcome of one configuration, kept with its property name for grouping.
    /// </summary>
    internal class ValidationResult
    {
        public string PropertyName { get; set; }
        public bool ResultValidation { get; set; }
    }

    public class AlertRuleValidator<T>
    {
        private readonly T currentObject;
        private readonly IList<AlertConfiguration> currentConfigurations;
        private readonly IList<ValidationResult> results;

        private readonly Func<string, string, bool> equalsValidator =
            (string origin, string value) => origin.Equals(value, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// Turns the LIKE pattern into a regex anchored at both ends and matches
        /// case-insensitively. For example, "Backup%" becomes ^Backup.*$ and matches "backupDaily"
        /// but not "FullBackup".
        /// </summary>
        private readonly Func<string, string, bool> likeValidator = (string origin, string value) =>
        {
            var regexPattern = string.Format("^{0}$", GetRegexPattern(value));
            var compareMatch = Regex.Match(origin, regexPattern, RegexOptions.IgnoreCase);
            return compareMatch.Success;
        };

        /// <summary>
        /// Expects "min|max" and tests the value as an inclusive integer range: with "10|20", "15"
        /// and "20" pass and "21" fails. A wrong part count or any text that is not an integer
        /// gives false, which an Exclude configuration turns into true.
        /// </summary>
        private readonly Func<string, string, bool> rangeValidator = (string origin, string value) =>
        {
            var split = value.Split('|');
            if (split.Length != 2)
                return false;

            var minValue = 0;
            var maxValue = 0;
            var originValue = 0;
            if (!int.TryParse(split[0], out minValue))
                return false;

            if (!int.TryParse(split[1], out maxValue))
                return false;

            if (!int.TryParse(origin, out originValue))
                return false;

            return originValue >= minValue && originValue <= maxValue;
        };

        public AlertRuleValidator(AlertRule rule, T objectValue)
        {
            currentConfigurations = rule.Configurations;
            results = new List<ValidationResult>();
            currentObject = objectValue;
        }

        /// <summary>
        /// Clears earlier results so Validate can be called again. A rule with null configurations
        /// never matches, while one with no enabled configurations matches, because All over no
        /// groups is true.
        /// </summary>
        public bool Validate()
        {
            results.Clear();

            if (currentConfigurations == null)
            {
                return false;
            }

            foreach (var config in currentConfigurations.Where(config => config.Enabled))
            {
                results.Add(Match(config));
            }

            var allResultGrouped = results.GroupBy(matchGroupResult => matchGroupResult.PropertyName)
                .Select(matchGroup => new
                {
                    Key = matchGroup.Key,
                    Results = matchGroup.ToList()
                });

            // Example: Name LIKE "Backup%" and Name = "Nightly" form one group that passes if
            // either passes, and Status = "1" forms a second group that must also pass.
            return allResultGrouped.All(singleGroup => singleGroup.Results.Any(result => result.ResultValidation));
        }

        private ValidationResult Match(AlertConfiguration config)
        {
            var propertyValue = GetPropertyString(currentObject, config.Property);
            var validatorFunc = GetValidator(config.FilterOperator);

            var validation = config.FilterAction == FilterAction.Include
                ? validatorFunc(propertyValue, config.Value)
                : !validatorFunc(propertyValue, config.Value);

            var validationResult = new ValidationResult
            {
                PropertyName = config.Property,
                ResultValidation = validation
            };

            return validationResult;
        }

        /// <summary>
        /// Operators other than Like and Range fall back to the equals test.
        /// </summary>
        private Func<string, string, bool> GetValidator(FilterOperator operaOperator)
        {
            switch (operaOperator)
            {
                case FilterOperator.Equals:
                    return equalsValidator;
                case FilterOperator.Like:
                    return likeValidator;
                case FilterOperator.Range:
                    return rangeValidator;
                default:
                    return equalsValidator;
            }
        }

        /// <summary>
        /// Follows a dotted path such as "A.B" one public property at a time. A null along the way,
        /// a missing property or a null final value gives an empty string. Enums become their
        /// numeric value as invariant text, so rules compare them as numbers like "2".
        /// </summary>
        public static string GetPropertyString<TP>(TP propertyObject, string propertyName)
        {
            var subObjectValue = (object)propertyObject;
            foreach (var subProperty in propertyName.Split('.'))
            {
                if (subObjectValue == null)
                    return string.Empty;

                var subObjectPropertyType = subObjectValue.GetType();
                var property = subObjectPropertyType.GetProperty(subProperty);
                if (property == null)
                    return string.Empty;

                subObjectValue = property.GetValue(subObjectValue, null);
            }

            if (subObjectValue == null)
                return string.Empty;

            if (subObjectValue.GetType().IsEnum)
                return ((int) subObjectValue).ToString(CultureInfo.InvariantCulture);

            return subObjectValue.ToString();
        }

        /// <summary>
        /// Converts LIKE syntax: % becomes .*, _ becomes ., a bracketed class like [abc] is kept as
        /// a regex class, and a lone [ or any other literal text is escaped. For example, "a_b%"
        /// becomes a.b.*.
        /// </summary>
        private static string GetRegexPattern(string likePattern)
        {
            var regexText = Regex.Replace(likePattern, @"[%_]|\[[^]]*\]|\[|[^%_[]+", match =>
            {
                switch (match.Value)
                {
                    case "%":
                        return ".*";
                    case "_":
                        return ".";
                    default:
                        if (match.Value.StartsWith("[") && match.Value.EndsWith("]"))
                        {
                            return match.Value;
                        }
                        return Regex.Escape(match.Value);
                }
            }
            );

            return regexText;

        }
    }
}
