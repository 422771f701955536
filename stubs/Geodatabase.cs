// Stand-in for the GIS host library's Geodatabase namespace: the interfaces the tool calls, and
// tables held in memory with their own indexes and schema lock in place of a geodatabase.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriDatasetType
    {
        esriDTAny,
        esriDTFeatureDataset,
        esriDTFeatureClass,
        esriDTTable,
        esriDTRelationshipClass
    }

    public enum esriFieldType
    {
        esriFieldTypeOID,
        esriFieldTypeGlobalID
    }

    public enum esriSchemaLock
    {
        esriSharedSchemaLock,
        esriExclusiveSchemaLock
    }

    public interface IWorkspace
    {
        IWorkspaceFactory2 WorkspaceFactory { get; }
        IEnumDataset get_Datasets(esriDatasetType datasetType);
    }

    public interface IWorkspaceFactory2
    {
        IWorkspace OpenFromFile(string fileName, int hWnd);
    }

    public interface IWorkspaceFactorySchemaCache
    {
        void EnableSchemaCache(IWorkspace workspace);
        void DisableSchemaCache(IWorkspace workspace);
    }

    public interface IEnumDataset
    {
        void Reset();
        IDataset Next();
    }

    public interface IDataset
    {
        string Name { get; }
        esriDatasetType Type { get; }
        IEnumDataset Subsets { get; }
    }

    public interface ITable
    {
        IIndexes Indexes { get; }
        void AddIndex(IIndex index);
        void DeleteIndex(IIndex index);
    }

    public interface IClassEx
    {
        bool HasGlobalID { get; }
    }

    public interface IObjectClass
    {
        int ObjectClassID { get; }
    }

    public interface IRelationshipClass
    {
        int RelationshipClassID { get; }
    }

    public interface ISchemaLock
    {
        void ChangeSchemaLock(esriSchemaLock schemaLock);
    }

    public interface IIndexes
    {
        int IndexCount { get; }
        IIndex get_Index(int index);
    }

    public interface IIndex
    {
        string Name { get; }
        bool IsUnique { get; }
        IFields Fields { get; }
    }

    public interface IIndexEdit
    {
        string Name { set; }
        bool IsUnique { set; }
        bool IsAscending { set; }
        IFields Fields { set; }
    }

    public interface IFields
    {
        int FieldCount { get; }
        IField get_Field(int index);
    }

    public interface IField
    {
        esriFieldType Type { get; }
    }

    public class FieldClass : IField
    {
        public FieldClass(esriFieldType type)
        {
            Type = type;
        }

        public esriFieldType Type { get; }
    }

    public class FieldsClass : IFields
    {
        private readonly IField[] fields;

        public FieldsClass(params IField[] fields)
        {
            this.fields = fields;
        }

        public int FieldCount
        {
            get { return fields.Length; }
        }

        public IField get_Field(int index)
        {
            return fields[index];
        }
    }

    public class IndexClass : IIndex, IIndexEdit
    {
        public string Name { get; set; }
        public bool IsUnique { get; set; }
        public bool IsAscending { get; set; } = true;
        public IFields Fields { get; set; }
    }

    public class IndexesClass : IIndexes
    {
        internal readonly List<IIndex> list = new List<IIndex>();

        public int IndexCount
        {
            get { return list.Count; }
        }

        public IIndex get_Index(int index)
        {
            return list[index];
        }
    }

    /// <summary>
    /// A table held in memory. Its index list is live, and only changes while the table holds
    /// an exclusive schema lock.
    /// </summary>
    public abstract class TableClass : IDataset, ITable, IClassEx, ISchemaLock
    {
        private readonly IndexesClass indexes = new IndexesClass();

        protected TableClass(string name, esriDatasetType type, bool hasGlobalID, IIndex[] indexes)
        {
            Name = name;
            Type = type;
            HasGlobalID = hasGlobalID;
            this.indexes.list.AddRange(indexes);
        }

        public string Name { get; }
        public esriDatasetType Type { get; }
        public bool HasGlobalID { get; }
        public esriSchemaLock SchemaLock { get; private set; } = esriSchemaLock.esriSharedSchemaLock;

        // A table holds no datasets of its own.
        public IEnumDataset Subsets
        {
            get { return null; }
        }

        public IIndexes Indexes
        {
            get { return indexes; }
        }

        /// <summary>
        /// This stub grants any lock at once and checks nothing else, whereas a real geodatabase
        /// throws when an exclusive lock is requested while another connection still holds a shared
        /// lock on the dataset.
        /// </summary>
        public void ChangeSchemaLock(esriSchemaLock schemaLock)
        {
            SchemaLock = schemaLock;
        }

        public void AddIndex(IIndex index)
        {
            RequireExclusiveLock();
            indexes.list.Add(index);
        }

        public void DeleteIndex(IIndex index)
        {
            RequireExclusiveLock();
            indexes.list.Remove(index);
        }

        private void RequireExclusiveLock()
        {
            if (SchemaLock != esriSchemaLock.esriExclusiveSchemaLock)
            {
                throw new COMException("An exclusive schema lock is needed to change the indexes of " + Name);
            }
        }
    }

    /// <summary>
    /// A feature class or table.
    /// </summary>
    public class ObjectClassTable : TableClass, IObjectClass
    {
        public ObjectClassTable(string name, esriDatasetType type, int objectClassID, bool hasGlobalID, params IIndex[] indexes)
            : base(name, type, hasGlobalID, indexes)
        {
            ObjectClassID = objectClassID;
        }

        public int ObjectClassID { get; }
    }

    /// <summary>
    /// An attributed relationship class, which keeps its attributes in a table.
    /// </summary>
    public class RelationshipClassTable : TableClass, IRelationshipClass
    {
        public RelationshipClassTable(string name, int relationshipClassID, bool hasGlobalID, params IIndex[] indexes)
            : base(name, esriDatasetType.esriDTRelationshipClass, hasGlobalID, indexes)
        {
            RelationshipClassID = relationshipClassID;
        }

        public int RelationshipClassID { get; }
    }
}
