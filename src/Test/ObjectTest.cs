/*
 * Stores forty objects of growing size, reads each back, deletes those at indexes 0, 3, 6 and so
 * on, and checks the runtime counts. It then reopens the same scratch file with Verify on and
 * reads every object that was not deleted. The ids from the first session are kept in an array and
 * reused after reopening, so the test relies on ids staying valid across a close and an open.
 * Aborted is checked between steps, and a failed Expect throws out of Run.
 */
namespace Lisbon.Test
{
    using System;
    using System.Linq;

    /// <summary>
    /// Stores objects of different sizes, reads them back, deletes some and reads the rest after
    /// the file is opened again with Verify.
    /// </summary>
    public class ObjectTest : Test
    {
        const int Count = 40;

        public override void Run(MessageHandler messageHandler)
        {
            CreationInfo info = NewDatabase();
            int[] ids = new int[Count];
            using (Database database = Database.Create(info))
            {
                messageHandler(String.Format("ObjectTest: storing and reading back {0} objects", Count), false);
                for (int i = 0; i < Count; ++i)
                {
                    if (Aborted) return;
                    ids[i] = database.StoreObject(Data(i));
                }
                for (int i = 0; i < Count; ++i)
                {
                    if (Aborted) return;
                    Expect(database.ReadObject(ids[i]).SequenceEqual(Data(i)), "object {0} reads back wrong", i);
                }
                int deleted = 0;
                // i takes the values 0, 3, …, 39, which is 14 indexes, so deleted ends at 14 and
                // 26 objects should remain.
                for (int i = 0; i < Count; i += 3, ++deleted)
                    database.DeleteObject(ids[i]);
                RuntimeInfo runtime = database.GetRuntimeInfo();
                // Expects each deletion to add exactly one free block, so the freshly created file
                // must have held none before.
                Expect(runtime.TotalObjects == Count - deleted && runtime.FreeBlocks == deleted,
                    "{0} objects and {1} free blocks, expected {2} and {3}",
                    runtime.TotalObjects, runtime.FreeBlocks, Count - deleted, deleted);
            }
            if (Aborted) return;
            messageHandler("ObjectTest: deleted every third object, verifying and reading the rest", false);
            info.CreateNew = false;
            // Turns on the checks Create runs when it opens an existing file.
            info.Verify = true;
            using (Database database = Database.Create(info))
            {
                for (int i = 0; i < Count; ++i)
                {
                    if (Aborted) return;
                    // Skips exactly the indexes deleted above, so no deleted id is read.
                    if (i % 3 != 0)
                        Expect(database.ReadObject(ids[i]).SequenceEqual(Data(i)), "object {0} reads back wrong after reopening", i);
                }
            }
            messageHandler("ObjectTest passed", false);
        }

        static byte[] Data(int i)
        {
            // Data(0) is empty and Data(39) is 1443 bytes, so the sizes cover the zero-length
            // case.
            byte[] data = new byte[i * 37];
            // Bytes wrap past 255 through the cast: Data(10)[250] is (byte)260 = 4, so each
            // object's content depends on i.
            for (int j = 0; j < data.Length; ++j)
                data[j] = (byte) (i + j);
            return data;
        }
    }
}
