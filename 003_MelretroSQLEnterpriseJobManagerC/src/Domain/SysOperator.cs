/*
 * Holds one operator's contact addresses, pager schedule and enabled flag. It is serialized as a
 * whole, and SpArguments maps most properties to stored-procedure parameters. Of NewName, Id and
 * Status, all serialized, none has a parameter mapping. The copy constructor copies every
 * property. SysOpComparer counts two operators as equal when their names match, so calls that take
 * an IEqualityComparer, such as Distinct or Except, can match operators by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class SysOperator
    {
        #region properties
        [SpArguments(Name = "@name", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "newName")]
        public string NewName { get; set; }

        [DataMember(Name = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Enabled is a bool mapped as sqlBool, unlike JobAlert, whose Enabled is an int mapped as
        /// sqlInt.
        /// </summary>
        [SpArguments(Name = "@enabled", Type = ArgumentType.sqlBool)]
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// EmailName serializes as emailAddress, and PagerEmailName further down serializes as
        /// pagerAddress, so these property names differ from their serialized and parameter names.
        /// </summary>
        [DataMember(Name = "emailAddress")]
        [SpArguments(Name = "@email_address", Type = ArgumentType.nVarChar)]
        public string EmailName { get; set; }

        [SpArguments(Name = "@netsend_address", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "netSendAddress")]
        public string NetSendAddress { get; set; }

        [DataMember(Name = "pagerAddress")]
        [SpArguments(Name = "@pager_address", Type = ArgumentType.nVarChar)]
        public string PagerEmailName { get; set; }

        /// <summary>
        /// The pager start and end times are plain ints, each mapped as sqlInt. The class stores
        /// whatever value it is given and does not relate a start to its end.
        /// </summary>
        [SpArguments(Name = "@weekday_pager_start_time", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "weekdayPagerStartTime")]
        public int WeekdayPagerStartTime { get; set; }

        [SpArguments(Name = "@weekday_pager_end_time", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "weekdayPagerEndTime")]
        public int WeekdayPagerEndTime { get; set; }

        [SpArguments(Name = "@saturday_pager_start_time", Type = ArgumentType.sqlInt)]
        [DataMember(Name = "saturdayPagerStartTime")]
        public int SaturdayPagerStartTime { get; set; }

        [DataMember(Name = "saturdayPagerEndTime")]
        [SpArguments(Name = "@saturday_pager_end_time", Type = ArgumentType.sqlInt)]
        public int SaturdayPagerEndTime { get; set; }

        [DataMember(Name = "sundayPagerStartTime")]
        [SpArguments(Name = "@sunday_pager_start_time", Type = ArgumentType.sqlInt)]
        public int SundayPagerStartTime { get; set; }

        [DataMember(Name = "sundayPagerEndTime")]
        [SpArguments(Name = "@sunday_pager_end_time", Type = ArgumentType.sqlInt)]
        public int SundayPagerEndTime { get; set; }

        /// <summary>
        /// PagerDays is one int mapped as sqlInt; this class does not interpret its value.
        /// </summary>
        [DataMember(Name = "pagerDays")]
        [SpArguments(Name = "@pager_days", Type = ArgumentType.sqlInt)]
        public int PagerDays { get; set; }

        [DataMember(Name = "status")]
        public EditStatus Status { get; set; }

        #endregion

        public SysOperator() { }

        /// <summary>
        /// Copies every property, including NewName, Id and Status. A null sysOp throws on the
        /// first read.
        /// </summary>
        public SysOperator(SysOperator sysOp)
        {
            Name = sysOp.Name;
            NewName = sysOp.NewName;
            Id = sysOp.Id;
            Enabled = sysOp.Enabled;
            EmailName = sysOp.EmailName;
            NetSendAddress = sysOp.NetSendAddress;
            PagerEmailName = sysOp.PagerEmailName;
            WeekdayPagerStartTime = sysOp.WeekdayPagerStartTime;
            WeekdayPagerEndTime = sysOp.WeekdayPagerEndTime;
            SaturdayPagerStartTime = sysOp.SaturdayPagerStartTime;
            SaturdayPagerEndTime = sysOp.SaturdayPagerEndTime;
            SundayPagerStartTime = sysOp.SundayPagerStartTime;
            SundayPagerEndTime = sysOp.SundayPagerEndTime;
            PagerDays = sysOp.PagerDays;
            Status = sysOp.Status;
        }
    }

    /// <summary>
    /// Operators are equal by Name alone, so two with different Ids or addresses but the same Name
    /// count as equal. String == is an ordinal, case-sensitive comparison, so "Ops" and "ops"
    /// differ.
    /// </summary>
    internal class SysOpComparer : IEqualityComparer<SysOperator>
    {
        public bool Equals(SysOperator x, SysOperator y)
        {
            //Check whether the compared objects reference the same data.
            if (ReferenceEquals(x, y))
                return true;

            //Check whether any of the compared objects is null.
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                return false;

            //Check whether the operators' names are equal.
            return x.Name == y.Name;
        }

        /// <summary>
        /// Hashes only Name, so operators this comparer calls equal always get the same hash. A
        /// null operator and an operator with a null Name both hash to 0.
        /// </summary>
        public int GetHashCode(SysOperator product)
        {
            //Check whether the object is null
            if (ReferenceEquals(product, null)) return 0;

            //Get hash code for the Name field.
            int NameHashCode = product.Name == null ? 0 : product.Name.GetHashCode();
            return NameHashCode;
        }
    }
}
