/*
 * Stores twenty objects whose bytes are their own names, names each one in the catalog, then
 * reopens the same scratch file and checks that every name finds its id and bytes, that exactly
 * twenty entries exist and that an unknown name throws DatabaseException. Aborted is checked
 * before each step and ends Run without the pass message; a failed Expect throws out of Run.
 */
namespace Lisbon.Test
{
    using System;
    using System.Text;

    /// <summary>
    /// Names objects in the catalog and finds them by name after the file is opened again.
    /// </summary>
    public class CatalogTest : Test
    {
        const int Count = 20;

        public override void Run(MessageHandler messageHandler)
        {
            CreationInfo info = NewDatabase();
            int[] ids = new int[Count];
            using (Database database = Database.Create(info))
            {
                messageHandler(String.Format("CatalogTest: naming {0} objects and finding them after reopening", Count), false);
                for (int i = 0; i < Count; ++i)
                {
                    if (Aborted) return;
                    // The object's bytes are the name itself, so the second pass can tell when a
                    // name points at the wrong object.
                    ids[i] = database.StoreObject(Encoding.UTF8.GetBytes(Name(i)));
                    database.AddCatalogEntry(Name(i), ids[i]);
                }
            }
            if (Aborted) return;
            // Same Path as before, and the first session's database has already been disposed;
            // with CreateNew off, Create opens that file instead of starting an empty one.
            info.CreateNew = false;
            using (Database database = Database.Create(info))
            {
                for (int i = 0; i < Count; ++i)
                {
                    if (Aborted) return;
                    int id = database.FindCatalogEntry(Name(i));
                    Expect(id == ids[i], "'{0}' finds object {1}, expected {2}", Name(i), id, ids[i]);
                    Expect(Encoding.UTF8.GetString(database.ReadObject(id)) == Name(i), "'{0}' names the wrong bytes", Name(i));
                }
                // The first pass adds exactly one entry per object, so any other count is a
                // failure.
                int entries = database.GetRuntimeInfo().CatalogEntries;
                Expect(entries == Count, "{0} catalog entries, expected {1}", entries, Count);
                // Only a DatabaseException counts as the expected outcome; any other exception
                // leaves Run as a failure.
                bool thrown = false;
                try
                {
                    database.FindCatalogEntry("no such name");
                }
                catch (DatabaseException)
                {
                    thrown = true;
                }
                Expect(thrown, "a name that is not there was found");
            }
            messageHandler("CatalogTest passed", false);
        }

        static string Name(int i)
        {
            // Name(3) is "entry 3"; each i gives a different name, so each lookup has one match.
            return "entry " + i;
        }
    }
}
