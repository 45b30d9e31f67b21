namespace Lisbon
{
    using System;
    using Lisbon.Test;

    public static class DatabaseUtils
    {
        /// <summary>
        /// The unit tests in run order.
        /// </summary>
        static readonly Type[] _tests = { typeof(ObjectTest), typeof(CatalogTest) };

        public static string[] GetTestNames(bool sorted)
        {
            string[] names = Array.ConvertAll(_tests, type => type.Name);
            if (sorted)
                Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        public static Test.Test GetTest(string name)
        {
            foreach (Type type in _tests)
                if (type.Name == name)
                    return (Test.Test) Activator.CreateInstance(type);
            throw new ArgumentException(String.Format("No test named '{0}'", name));
        }

        /// <summary>
        /// Ticks are milliseconds of Environment.TickCount: 5500 gives "5.500 s".
        /// </summary>
        public static string FormatInterval(int ticks)
        {
            return String.Format("{0}.{1:000} s", ticks / 1000, ticks % 1000);
        }

        /// <summary>
        /// Writes each catalog entry and each object, its bytes in hex, to standard output.
        /// </summary>
        public static void Dump(Database database)
        {
            foreach (string name in database.GetCatalogNames())
                Console.WriteLine("Catalog entry '{0}': object {1}", name, database.FindCatalogEntry(name));
            foreach (int id in database.GetObjectIds())
            {
                byte[] data = database.ReadObject(id);
                Console.WriteLine("Object {0}: {1} bytes: {2}", id, data.Length, BitConverter.ToString(data));
            }
        }
    }
}
