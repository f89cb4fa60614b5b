using DalviNex.EntityClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace DalviNex.CollectionClasses
{
    /// <summary>
    /// Monitor rows fetched with GetMulti.
    /// </summary>
    public class MonitorCollection : EntityCollectionBase<MonitorEntity>
    {
    }

    /// <summary>
    /// Subscriber rows fetched with GetMulti.
    /// </summary>
    public class SubscriberCollection : EntityCollectionBase<SubscriberEntity>
    {
    }
}
