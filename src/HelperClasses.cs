using SD.LLBLGen.Pro.ORMSupportClasses;

namespace DalviNex.HelperClasses
{
    /// <summary>
    /// Fields of the Monitor table to filter by.
    /// </summary>
    public static class MonitorFields
    {
        public static readonly EntityField Authorised = new EntityField("Authorised");
    }

    /// <summary>
    /// Fields of the Subscriber table to filter by.
    /// </summary>
    public static class SubscriberFields
    {
        public static readonly EntityField MonitorId = new EntityField("MonitorId");
    }
}
