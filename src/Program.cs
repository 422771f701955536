/*
 * Connects to an enterprise geodatabase through a connection file and walks the feature classes,
 * tables and table-backed relationship classes at the top level and one level inside feature
 * datasets. For each one it looks for a unique two-field index made of a GlobalID field followed
 * by an ObjectID field. Main parses the arguments, obtains a license, sets the shared log path,
 * opens the workspace and enables its schema cache before the walk. IndexCheck then either reports
 * each matching index or, when asked, drops it and adds it back under the same name as a
 * non-unique index. writeLog appends every message to a log file in the temp directory. The schema
 * cache is disabled and the COM objects released once the walk ends or its exception is caught.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesGDB;

namespace chk_globalid_indx
{
    class Program
    {

        /// <summary>
        /// Shared log path, empty until Main assigns it after the license check; IndexCheck writes
        /// to it directly, so it must not run before that assignment.
        /// </summary>
        static string logFileName = "";

        static void Main(string[] args)
        {
            string strSdeFile = "";
            string replaceindex = null;

            if(args.Length==0)
            {
                System.Console.WriteLine("Usage: chk_globalid_indx <sde_connection_file> {replace_index: Y|N}");
                return;
            }
            // Zero arguments were handled above, so this branch only catches three or more
            // arguments.
            if (args.Length < 1 || args.Length > 2)
            {
                System.Console.WriteLine("Incorrect number of arguments");
                System.Console.WriteLine("Usage: chk_globalid_indx <sde_connection_file> {replace_index: Y|N}");
                return;
            }
            // Check SDE File
            strSdeFile = args[0];
            // Catches an explicitly empty first argument, such as a quoted empty string, which
            // would otherwise reach OpenFromFile.
            if ((string.Compare(strSdeFile, string.Empty)) == 0)
            {
                System.Console.WriteLine("Missing SDE connection file");
                System.Console.WriteLine("Usage: chk_globalid_indx <sde_connection_file> {replace_index: Y|N}");
                return;
            }
            // With one argument the flag becomes an empty string rather than null, so the ToUpper
            // comparison in IndexCheck runs without error and selects report-only mode.
            if (args.Length == 1)
            {
                replaceindex = "";
            }
            else
            { 
                replaceindex = args[1];
            }
            // Check license
            IAoInitialize aoInit = new AoInitializeClass();
            // ArcEditor is tried first; only if it is not available does the code initialize the
            // EngineGeoDB product, and the program stops if neither is available.
            aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcEditor);
            esriLicenseStatus res = aoInit.IsProductCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcEditor);
            // Check Engine
            if (res != esriLicenseStatus.esriLicenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                res = aoInit.IsProductCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                if (res != esriLicenseStatus.esriLicenseAvailable)
                {
                    System.Console.WriteLine("Error: Missing Liscense.Need minimum ArcEditor or ArcEngine Liscense");
                    return;
                }

            }

            //
            // Open LogFile Name
            //
            DateTime dtNow = DateTime.Now;
            // Hour, minute and second are zero padded so that each time of day gives its own name;
            // two runs in the same second share and append to one log.
            string strTimestamp = dtNow.Year.ToString() + "_" + dtNow.Month.ToString() + "_" + dtNow.Day.ToString()
                + "_" + dtNow.Hour.ToString("00") +dtNow.Minute.ToString("00")+dtNow.Second.ToString("00");
            // Month and day are not padded, so the name has the form year_month_day_HHmmss with a
            // variable length, and it always lands in the current user's temp directory.
            logFileName = System.IO.Path.GetTempPath() + strTimestamp +"_gidx.log";

            //
            // Open SDE Workspace
            //
            IWorkspace pWorkspace = null;
            try
            {
                // create a new Esri.ArcGIS.Datasourcesgdb.SdeWorkspaceFactory
                IWorkspaceFactory2 pWorkspaceFactory;
                 pWorkspaceFactory = new SdeWorkspaceFactoryClass();
                // The 0 passed here is the window handle argument. On failure the catch still
                // calls writeLog, so the log file is created even when no connection is made.
                pWorkspace = pWorkspaceFactory.OpenFromFile(strSdeFile, 0);
                writeLog(logFileName, "Open the workspace:- " + strSdeFile);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: can't open sde connection from file: " + strSdeFile);
                System.Console.WriteLine("Error: " + ex.Message);       
                writeLog(logFileName, "Error: can't open sde connection from file: " + strSdeFile);
                writeLog(logFileName, "Error: " + ex.Message);
                return ;
            }


            // Get the schema lock
            IWorkspaceFactorySchemaCache wsSchemaCache;
            // The factory of the opened workspace is cast to the schema cache interface, so the
            // cache is enabled on the same factory that opened it; only COM exceptions are caught
            // here.
            wsSchemaCache = (IWorkspaceFactorySchemaCache)pWorkspace.WorkspaceFactory;
            try
            {
                wsSchemaCache.EnableSchemaCache(pWorkspace);
            }
            catch (COMException ex)
            {
                System.Console.WriteLine("Error: Unable to get schema lock");
                System.Console.WriteLine("Error: " + ex.Message);
                writeLog(logFileName, "Error: Unable to get schema lock");
                writeLog(logFileName, "Error: " + ex.Message);
                return;
            }

            //
            //Get Datasets
            //
            IEnumDataset pSubEnumDataset = null;
            IDataset pSubDataset = null;
            // esriDTAny lists only top-level datasets, so classes that sit inside feature datasets
            // are reached through Subsets in the branch below.
            IEnumDataset pEnumDataset = pWorkspace.get_Datasets(esriDatasetType.esriDTAny);
            pEnumDataset.Reset();
            IDataset dataset = pEnumDataset.Next();
            // One try covers the whole walk, so an exception from any dataset ends processing of
            // all later datasets, and control then goes on to the cleanup.
            try
            {
                while (dataset != null)
                {
                    if(dataset.Type == esriDatasetType.esriDTFeatureClass ||
                        dataset.Type == esriDatasetType.esriDTTable ||
                        dataset.Type == esriDatasetType.esriDTRelationshipClass )
                    { 
                        if(dataset.Type == esriDatasetType.esriDTRelationshipClass )
                        {
                            // IndexCheck casts its argument to ITable, so relationship classes are
                            // passed only when they also implement ITable.
                            if (dataset is ITable)
                            {
                                IndexCheck(dataset, replaceindex);
                            }
                        }
                        else
                        {
                            IndexCheck(dataset, replaceindex);
                        }
                    }
                    else if (dataset.Type == esriDatasetType.esriDTFeatureDataset)
                    {
                        // Only one level of nesting is searched; subsets that are themselves
                        // feature datasets are not walked.
                        pSubEnumDataset = dataset.Subsets;
                        pSubEnumDataset.Reset();
                        pSubDataset = pSubEnumDataset.Next();
                        while (pSubDataset != null)
                        {
                            if (pSubDataset.Type == esriDatasetType.esriDTFeatureClass ||
                                pSubDataset.Type == esriDatasetType.esriDTTable ||
                                pSubDataset.Type == esriDatasetType.esriDTRelationshipClass)
                            {
                                if (pSubDataset.Type == esriDatasetType.esriDTRelationshipClass)
                                {
                                    if (pSubDataset is ITable)
                                    { 
                                        IndexCheck(pSubDataset, replaceindex);
                                    }
                                }
                                else
                                {
                                    IndexCheck(pSubDataset, replaceindex);
                                }
                            }
                            pSubDataset = pSubEnumDataset.Next();
                        }
                    }
                    dataset = pEnumDataset.Next();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);  
                writeLog(logFileName, "Error: " + ex.Message);
            }

            // Disable schema lock and cleanup
            wsSchemaCache.DisableSchemaCache(pWorkspace);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(wsSchemaCache);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(pWorkspace); 
        }
        /// <summary>
        /// Returns the ObjectClassID for feature classes and tables and the RelationshipClassID for
        /// anything else. IndexCheck uses it to build the expected index name; for example, an ID
        /// of 42 gives I42GLOBALID.
        /// </summary>
        static int GetObjectClassID(IDataset pDataset)
        {
            int id = 0;
            if(pDataset.Type == esriDatasetType.esriDTFeatureClass || pDataset.Type == esriDatasetType.esriDTTable)
            {
                IObjectClass  pObjClass = (IObjectClass ) pDataset;
                id = pObjClass.ObjectClassID;
            }
            else
            {
                IRelationshipClass pRelClass;
                pRelClass = (IRelationshipClass)pDataset;
                id = pRelClass.RelationshipClassID;
            }
            return id;
        }
        /// <summary>
        /// Appends when the file exists, otherwise creates its directory and then the file. Every
        /// exception is printed to the console and swallowed, so a logging failure never stops the
        /// scan.
        /// </summary>
        static void writeLog(string logFileName, string message)
        {
            try
            {
                if (File.Exists(logFileName))
                {
                    using (StreamWriter w = File.AppendText(logFileName))
                    {
                        w.WriteLine(message);
                        w.Flush();
                        w.Close();
                    }
                }
                else
                {
                    string logDir = System.IO.Path.GetDirectoryName(logFileName);
                    try
                    {
                        if (!System.IO.Directory.Exists(logDir))
                        {
                            System.IO.Directory.CreateDirectory(logDir);
                        }
                        using (StreamWriter w = File.CreateText(logFileName))
                        {
                            w.WriteLine(message);
                            w.Flush();
                            w.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("Error: Unable to create log file");
                        System.Console.WriteLine("Error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed to open log file: " + logFileName);
                System.Console.WriteLine("Error: " + ex.Message);
            }
        }
        /// <summary>
        /// Datasets without a GlobalID return at once. For the rest, an index qualifies only if it
        /// is unique, has exactly two fields in the order GlobalID then ObjectID, and its name
        /// matches one of two patterns. The replaceindex flag then chooses between rebuilding and
        /// reporting.
        /// </summary>
        static void IndexCheck(IDataset dataset, string replaceindex)
        {
            ITable pTable = (ITable)dataset;
            IClassEx pClassEx =(IClassEx)pTable;

            if(!pClassEx.HasGlobalID)
                return;
            
            IIndexes pIndexes = pTable.Indexes;
            // IndexCount and get_Index are read on each pass, while the loop body may delete and
            // add indexes on the same table.
            for (int i = 0; i < pIndexes.IndexCount; i++)
            {
                IIndex pIndex = pIndexes.get_Index(i);
                if (pIndex.IsUnique)
                {
                    IFields pFields = pIndex.Fields;
                    // The field order matters: an index whose ObjectID field comes before its
                    // GlobalID field fails the test on the next lines.
                    if (pFields.FieldCount == 2)
                    {
                        IField pField0 = pFields.get_Field(0);
                        IField pField1 = pFields.get_Field(1);

                        if (pField0.Type == esriFieldType.esriFieldTypeGlobalID && pField1.Type == esriFieldType.esriFieldTypeOID)
                        {
                            string strIndexName = "I" + GetObjectClassID(dataset) + "GLOBALID";
                            // Both sides are compared in upper case, so the match is
                            // case-insensitive; a name passes if it contains UUID_OID or the
                            // I<class id>GLOBALID text built above.
                            if (pIndex.Name.ToUpper().Contains("UUID_OID") || pIndex.Name.ToUpper().Contains(strIndexName))
                            {
                                // Only T or Y, in either case, turns on replacement; N, an empty
                                // flag or any other value falls through to reporting.
                                if (replaceindex.ToUpper() == "T" || replaceindex.ToUpper() == "Y")
                                {
                                    System.Console.WriteLine("Replacing index: " + pIndex.Name + " in " + dataset.Name);
                                    writeLog(logFileName , "Replacing index: " + pIndex.Name + " in " + dataset.Name);
                                    // DeleteIndex and AddIndex run under an exclusive schema lock.
                                    // The finally block drops back to a shared lock whether the
                                    // rebuild succeeds or throws, including when taking the
                                    // exclusive lock itself fails.
                                    ISchemaLock pSchemaLock = (ISchemaLock)pTable;
                                    try
                                    {
                                        pSchemaLock.ChangeSchemaLock(esriSchemaLock.esriExclusiveSchemaLock);
                                        // Deletion comes before the add, so if AddIndex throws,
                                        // the table is left without this index, and the catch
                                        // reports it under the drop-failure message.
                                        pTable.DeleteIndex(pIndex);
                                        //
                                        // Recreate Index
                                        //
                                        IIndex pNewIndex = new IndexClass();
                                        IIndexEdit pNewindexEdit = (IIndexEdit)pNewIndex;
                                        // The new index reuses the old index's field collection,
                                        // so it keeps the GlobalID, ObjectID order. It is marked
                                        // descending and non-unique and takes the old name, so the
                                        // name patterns above still match it.
                                        pNewindexEdit.Fields = pFields;
                                        pNewindexEdit.IsAscending = false;
                                        pNewindexEdit.IsUnique = false;
                                        pNewindexEdit.Name = pIndex.Name;
                                        pTable.AddIndex(pNewIndex);
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Console.WriteLine("Error: Failed to drop index: " + pIndex.Name + " in " + dataset.Name);
                                        System.Console.WriteLine("Error Msg: " + ex.Message);
                                        writeLog(logFileName, "Error: Failed to drop index: " + pIndex.Name + " in " + dataset.Name);
                                        writeLog(logFileName, "Error Msg: " + ex.Message);
                                    }
                                    finally
                                    {
                                        pSchemaLock.ChangeSchemaLock(esriSchemaLock.esriSharedSchemaLock);
                                    }
                                }
                                else
                                {
                                    // In report mode nothing is changed; each matching index is
                                    // printed and logged with its dataset name.
                                    System.Console.WriteLine("Unique Globalid/ObjectID index: " + pIndex.Name + " in " + dataset.Name);
                                    writeLog(logFileName, "Unique Globalid/ObjectID index:" + pIndex.Name + " in " + dataset.Name);
                                }
                            }
                        }
                    }
                }

            }
        }
    }
}
