// Stand-in for the host framework that loads a connector: the serializer contract and the staging contracts.
using System.Collections.Generic;
using Prinerio.Storefront.Connector.Diagnostics;

namespace Prinerio.Storefront.Connector.Common
{
    public interface ISerializer
    {
        string Serialize<T>(T value);

        T Deserialize<T>(string value);
    }
}

namespace Prinerio.Storefront.Connector.Common.Staging
{
    public enum StagingType
    {
        Store,
        Category,
        Categories = Category,
        CategoryMedia,
        Product,
        ProductMedia,
        Media = ProductMedia,
        VariationMedia,
        ProductVariationMedia = VariationMedia,
        ProductKit,
        ProductKitMedia,
        ProductDeletion,
        ProductDelete = ProductDeletion,
    }

    /// <summary>
    /// One serialized entity written to the staging store of a store, import group and set.
    /// </summary>
    public class StagingDocument
    {
        public StagingDocument(string id, string content, StagingType type, string storeId, string group, int currentSet)
        {
            Id = id;
            Content = content;
            Type = type;
            StoreId = storeId;
            Group = group;
            CurrentSet = currentSet;
        }

        public string Id { get; }
        public string Content { get; }
        public StagingType Type { get; }
        public string StoreId { get; }
        public string Group { get; }
        public int CurrentSet { get; }
    }

    public interface IStagingRepository
    {
        void Save(StagingDocument document);

        void Save(IEnumerable<StagingDocument> documents);
    }

    public class ImportContext
    {
        public string StoreId { get; set; }
        public string Group { get; set; }
        public int CurrentSet { get; set; }
    }

    public interface IImportStep
    {
        string StepName { get; set; }

        void Execute(ImportContext context, IRuntimeProfilingItem profilingItem);
    }
}

namespace Prinerio.Storefront.Connector.Diagnostics
{
    using System;

    public interface IRuntimeProfilingItem
    {
        IRuntimeProfilingItem CreateSubItem(string name, int plannedSteps);

        void Monitor(Action action);

        T Monitor<T>(Func<T> function);

        void MonitorStep(Action action, int steps);
    }
}
