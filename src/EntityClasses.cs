/*
 * Maps three database tables to typed row objects. Each constructor names the row's table and key
 * column for EntityBase. Each property reads or writes that column by name in the base's
 * case-insensitive column dictionary. Save then turns the columns that have been set into an
 * INSERT while the row is new, or into an UPDATE by key afterwards.
 */
using System;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace DalviNex.EntityClasses
{
    /// <summary>
    /// A web site to watch: a row of the Monitor table.
    /// </summary>
    public class MonitorEntity : EntityBase
    {
        /// <summary>
        /// Every new instance starts with IsNew set, so its first Save inserts into Monitor and
        /// stores the returned MonitorId.
        /// </summary>
        public MonitorEntity() : base("Monitor", "MonitorId")
        {
        }

        /// <summary>
        /// A column that was never set or holds NULL reads as default(T): 0 for this int, null for
        /// the strings.
        /// </summary>
        public int MonitorId { get { return GetValue<int>("MonitorId"); } set { SetValue("MonitorId", value); } }
        public string Url { get { return GetValue<string>("Url"); } set { SetValue("Url", value); } }
        public int FailCount { get { return GetValue<int>("FailCount"); } set { SetValue("FailCount", value); } }
        public string FailMessage { get { return GetValue<string>("FailMessage"); } set { SetValue("FailMessage", value); } }
        public string ChangeMessage { get { return GetValue<string>("ChangeMessage"); } set { SetValue("ChangeMessage", value); } }
        /// <summary>
        /// Nullable, so a NULL column reads as null rather than false.
        /// </summary>
        public bool? CheckChange { get { return GetValue<bool?>("CheckChange"); } set { SetValue("CheckChange", value); } }
        public string CurrentResponse { get { return GetValue<string>("CurrentResponse"); } set { SetValue("CurrentResponse", value); } }
        /// <summary>
        /// Reads null until a value is set or loaded.
        /// </summary>
        public DateTime? ModifiedOn { get { return GetValue<DateTime?>("ModifiedOn"); } set { SetValue("ModifiedOn", value); } }
    }

    /// <summary>
    /// One event of a monitor: a row of the MonitorLog table.
    /// </summary>
    public class MonitorLogEntity : EntityBase
    {
        /// <summary>
        /// There is no MonitorLogId property, yet Save still keeps the key it gets back in the
        /// column dictionary.
        /// </summary>
        public MonitorLogEntity() : base("MonitorLog", "MonitorLogId")
        {
        }

        public int MonitorId { get { return GetValue<int>("MonitorId"); } set { SetValue("MonitorId", value); } }
        /// <summary>
        /// An INSERT lists only the columns set so far, so any column left unset here is missing
        /// from the statement.
        /// </summary>
        public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { SetValue("CreatedOn", value); } }
        public int Event { get { return GetValue<int>("Event"); } set { SetValue("Event", value); } }
        public string EventText { get { return GetValue<string>("EventText"); } set { SetValue("EventText", value); } }
        public int ResponseTime { get { return GetValue<int>("ResponseTime"); } set { SetValue("ResponseTime", value); } }
    }

    /// <summary>
    /// An address that gets a monitor's mails: a row of the Subscriber table.
    /// </summary>
    public class SubscriberEntity : EntityBase
    {
        /// <summary>
        /// Rows are loaded with IsNew cleared, so Save on a fetched subscriber updates it by
        /// SubscriberId.
        /// </summary>
        public SubscriberEntity() : base("Subscriber", "SubscriberId")
        {
        }

        public int MonitorId { get { return GetValue<int>("MonitorId"); } set { SetValue("MonitorId", value); } }
        public string EmailAddress { get { return GetValue<string>("EmailAddress"); } set { SetValue("EmailAddress", value); } }
    }
}
