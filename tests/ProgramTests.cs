/*
 * These tests call Program's private static methods through reflection. The constructor gives each
 * test a fresh temporary folder, points Program's private static logFileName at a log file inside
 * it and sends Console.Out to a StringWriter, so both console and log text can be checked. Dispose
 * puts the console back and deletes the folder. The IndexCheck tests build in-memory tables from
 * the stubs and then inspect what was printed, what was logged and what is left in the table's
 * index list. The Main tests stop at argument checking or at the licence check, which the stub
 * always refuses.
 */
using System;
using System.IO;
using System.Reflection;
using ESRI.ArcGIS.Geodatabase;
using Xunit;

namespace chk_globalid_indx.Tests
{
    // One class, so that no two tests swap Console.Out at once.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Both flags are needed: reflection finds a private static member only when NonPublic and
        /// Static are given together.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder; the "N"
        /// format gives 32 hex digits with no hyphens.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "gidx_" + Guid.NewGuid().ToString("N"));
        readonly string log;
        /// <summary>
        /// This is read before the constructor calls Console.SetOut, so it holds the real console
        /// for Dispose to restore.
        /// </summary>
        readonly TextWriter original = Console.Out;
        readonly StringWriter console = new StringWriter();

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
            log = Path.Combine(dir, "gidx.log");
            // As Main does once the licence check has passed.
            typeof(Program).GetField("logFileName", Private).SetValue(null, log);
            Console.SetOut(console);
        }

        public void Dispose()
        {
            Console.SetOut(original);
            Directory.Delete(dir, true);
        }

        static void Call(string method, params object[] args)
        {
            // DoNotWrapExceptions lets an exception from the invoked method reach the test as
            // itself rather than inside a TargetInvocationException.
            typeof(Program).GetMethod(method, Private).Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        string Run(string method, params object[] args)
        {
            // Clearing first makes each Run return only its own call's output, so the results of
            // several Runs can be joined as the test at 442 does.
            console.GetStringBuilder().Clear();
            Call(method, args);
            return console.ToString();
        }

        static IndexClass UniqueIndex(string name, params esriFieldType[] types)
        {
            // Fields keep the order of the types passed, so GlobalIdThenOid gives field 0 GlobalID
            // and field 1 OID.
            return new IndexClass { Name = name, IsUnique = true, Fields = new FieldsClass(Array.ConvertAll(types, t => (IField)new FieldClass(t))) };
        }

        static readonly esriFieldType[] GlobalIdThenOid = { esriFieldType.esriFieldTypeGlobalID, esriFieldType.esriFieldTypeOID };

        [Fact]
        public void MainRejectsMissingOrWrongArguments()
        {
            string usage = "Usage: chk_globalid_indx <sde_connection_file> {replace_index: Y|N}";
            // The cast to object passes the string array as Main's single argument; without it,
            // array covariance would make the array itself the params object[] and spread its
            // strings as separate arguments.
            Assert.Equal(usage, Run("Main", (object)new string[0]).Trim());
            Assert.StartsWith("Incorrect number of arguments", Run("Main", (object)new[] { "a.sde", "Y", "x" }));
            Assert.StartsWith("Missing SDE connection file", Run("Main", (object)new[] { "" }));
        }

        [Fact]
        public void MainStopsAtTheLicenceCheck()
        {
            // The stub licence check always answers not licensed, so valid arguments get no
            // further than this message.
            Assert.Equal("Error: Missing Liscense.Need minimum ArcEditor or ArcEngine Liscense",
                Run("Main", (object)new[] { "conn.sde", "Y" }).Trim());
        }

        [Fact]
        public void IndexCheckReportsAUniqueGlobalIdIndex()
        {
            IndexClass index = UniqueIndex("GDB_42_UUID_OID", GlobalIdThenOid);
            ObjectClassTable parcels = new ObjectClassTable("Parcels", esriDatasetType.esriDTFeatureClass, 42, true, index);

            // An empty replace flag only reports: the console line has a space after the colon and
            // the log line has none, and the index stays the same unique object.
            Assert.Equal("Unique Globalid/ObjectID index: GDB_42_UUID_OID in Parcels", Run("IndexCheck", parcels, "").Trim());
            Assert.Equal("Unique Globalid/ObjectID index:GDB_42_UUID_OID in Parcels", File.ReadAllText(log).Trim());
            Assert.Same(index, parcels.Indexes.get_Index(0));
            Assert.True(index.IsUnique);
        }

        [Fact]
        public void IndexCheckReplacesTheIndexWithANonUniqueOne()
        {
            IndexClass index = UniqueIndex("GDB_42_UUID_OID", GlobalIdThenOid);
            ObjectClassTable parcels = new ObjectClassTable("Parcels", esriDatasetType.esriDTFeatureClass, 42, true, index);

            // A lowercase "y" still triggers the replacement.
            Call("IndexCheck", parcels, "y");

            Assert.Equal("Replacing index: GDB_42_UUID_OID in Parcels", console.ToString().Trim());
            Assert.Equal("Replacing index: GDB_42_UUID_OID in Parcels", File.ReadAllText(log).Trim());
            // The index is rebuilt as a new non-unique, non-ascending object with the same name
            // and Fields object. The stub accepts AddIndex and DeleteIndex only under an exclusive
            // lock, so the shared lock seen at the end shows that IndexCheck took an exclusive
            // lock and then handed it back.
            Assert.Equal(1, parcels.Indexes.IndexCount);
            IndexClass rebuilt = (IndexClass)parcels.Indexes.get_Index(0);
            Assert.NotSame(index, rebuilt);
            Assert.Equal("GDB_42_UUID_OID", rebuilt.Name);
            Assert.Same(index.Fields, rebuilt.Fields);
            Assert.False(rebuilt.IsUnique);
            Assert.False(rebuilt.IsAscending);
            Assert.Equal(esriSchemaLock.esriSharedSchemaLock, parcels.SchemaLock);
        }

        [Fact]
        public void WriteLogCreatesTheFolderAndAppends()
        {
            // The "new" folder does not exist yet, so writeLog must create it; the second call
            // appends a line rather than overwriting the file.
            string nested = Path.Combine(dir, "new", "run.log");
            Run("writeLog", nested, "first");
            Run("writeLog", nested, "second");
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(nested));

            // A file named "plain" stands where a folder would be needed, so the log cannot be
            // created; writeLog prints an error instead of throwing, since a thrown exception
            // would fail this Run.
            File.WriteAllText(Path.Combine(dir, "plain"), "");
            string output = Run("writeLog", Path.Combine(dir, "plain", "run.log"), "lost");
            Assert.StartsWith("Error: Unable to create log file", output);
        }

        [Fact]
        public void IndexCheckMatchesOnlyGlobalIdThenOidUniqueIndexesOfItsOwnClass()
        {
            // Parcels has class ID 42 and a GlobalID. Only i42globalid is expected from it: A
            // lists OID before GlobalID, B is not unique, C has three fields and I7GLOBALID names
            // another ID. Roads has no GlobalID, so its index is never reported. Owners uses its
            // relationship class ID, 7, so only I7GLOBALID matches there.
            IndexClass notUnique = UniqueIndex("B_UUID_OID", GlobalIdThenOid);
            notUnique.IsUnique = false;
            ObjectClassTable parcels = new ObjectClassTable("Parcels", esriDatasetType.esriDTTable, 42, true,
                UniqueIndex("A_UUID_OID", esriFieldType.esriFieldTypeOID, esriFieldType.esriFieldTypeGlobalID),
                notUnique,
                UniqueIndex("C_UUID_OID", esriFieldType.esriFieldTypeGlobalID, esriFieldType.esriFieldTypeOID, esriFieldType.esriFieldTypeOID),
                UniqueIndex("I7GLOBALID", GlobalIdThenOid),
                UniqueIndex("i42globalid", GlobalIdThenOid));
            ObjectClassTable noGlobalId = new ObjectClassTable("Roads", esriDatasetType.esriDTFeatureClass, 43, false,
                UniqueIndex("UUID_OID", GlobalIdThenOid));
            RelationshipClassTable owners = new RelationshipClassTable("Owners", 7, true,
                UniqueIndex("I42GLOBALID", GlobalIdThenOid),
                UniqueIndex("I7GLOBALID", GlobalIdThenOid));

            string output = Run("IndexCheck", parcels, "N") + Run("IndexCheck", noGlobalId, "N") + Run("IndexCheck", owners, "N");

            Assert.Equal(new[] { "Unique Globalid/ObjectID index: i42globalid in Parcels", "Unique Globalid/ObjectID index: I7GLOBALID in Owners" },
                output.Trim().Split(Environment.NewLine));
        }
    }
}
