// Stand-in for the Lisbon database driver, which can't be had here: a small working replacement
// written from the calls of Lisbon Admin. A file is a header, then blocks one after another,
// each its length, its kind and its bytes; an object's id is the offset of its block.
namespace Lisbon
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public class CreationInfo
    {
        public string Path;
        public bool CreateNew;
        public bool Verify;
    }

    public class RuntimeInfo
    {
        public long TotalBytes;
        public int TotalObjects;
        public long FreeBytes;
        public int FreeBlocks;
        public long UsedBytes;
        public int UsedBlocks;
        public int CatalogEntries;
    }

    public class DatabaseException : Exception
    {
        public DatabaseException(string message) : base(message)
        {
        }
    }

    public class Database : IDisposable
    {
        const byte FreeBlock = 0, ObjectBlock = 1, CatalogBlock = 2;
        // A block starts with its length (4 bytes) and its kind (1 byte).
        const int BlockHeader = 5;
        static readonly byte[] FileHeader = Encoding.ASCII.GetBytes("LDB1");

        struct Block
        {
            public int Offset;
            public int Length;
            public byte Kind;
        }

        FileStream _file;
        BinaryReader _reader;
        BinaryWriter _writer;

        Database(string path, FileMode mode)
        {
            _file = new FileStream(path, mode, FileAccess.ReadWrite);
            _reader = new BinaryReader(_file);
            _writer = new BinaryWriter(_file);
        }

        public static Database Create(CreationInfo info)
        {
            if (info.CreateNew)
            {
                Database created = new Database(info.Path, FileMode.Create);
                created._writer.Write(FileHeader);
                created._writer.Flush();
                return created;
            }
            if (!File.Exists(info.Path))
                throw new DatabaseException(String.Format("'{0}' does not exist", info.Path));
            Database database = new Database(info.Path, FileMode.Open);
            try
            {
                byte[] header = database._reader.ReadBytes(FileHeader.Length);
                if (Encoding.ASCII.GetString(header) != Encoding.ASCII.GetString(FileHeader))
                    throw new DatabaseException(String.Format("'{0}' is not a database file", info.Path));
                if (info.Verify)
                    database.Verify();
                return database;
            }
            catch
            {
                database.Dispose();
                throw;
            }
        }

        public static void GetDriverVersion(out uint version, out string driverVersion)
        {
            version = 0x100;
            driverVersion = "Lisbon database stand-in 1.0";
        }

        public RuntimeInfo GetRuntimeInfo()
        {
            RuntimeInfo info = new RuntimeInfo();
            info.TotalBytes = _file.Length;
            foreach (Block block in Walk())
            {
                if (block.Kind == FreeBlock)
                {
                    info.FreeBlocks++;
                    info.FreeBytes += BlockHeader + block.Length;
                    continue;
                }
                info.UsedBlocks++;
                info.UsedBytes += BlockHeader + block.Length;
                if (block.Kind == ObjectBlock)
                    info.TotalObjects++;
                else
                    info.CatalogEntries++;
            }
            return info;
        }

        public int StoreObject(byte[] data)
        {
            return Append(ObjectBlock, data);
        }

        public byte[] ReadObject(int id)
        {
            Block block = FindObject(id);
            _file.Position = block.Offset + BlockHeader;
            return _reader.ReadBytes(block.Length);
        }

        public void DeleteObject(int id)
        {
            _file.Position = FindObject(id).Offset + 4;
            _writer.Write(FreeBlock);
            _writer.Flush();
        }

        public void AddCatalogEntry(string name, int id)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(name);
            byte[] entry = new byte[4 + bytes.Length];
            BitConverter.GetBytes(id).CopyTo(entry, 0);
            bytes.CopyTo(entry, 4);
            Append(CatalogBlock, entry);
        }

        public int FindCatalogEntry(string name)
        {
            foreach (Block block in Walk())
            {
                int id;
                if (block.Kind == CatalogBlock && ReadEntry(block, out id) == name)
                    return id;
            }
            throw new DatabaseException(String.Format("No catalog entry '{0}'", name));
        }

        public string[] GetCatalogNames()
        {
            List<string> names = new List<string>();
            int id;
            foreach (Block block in Walk())
                if (block.Kind == CatalogBlock)
                    names.Add(ReadEntry(block, out id));
            return names.ToArray();
        }

        public int[] GetObjectIds()
        {
            List<int> ids = new List<int>();
            foreach (Block block in Walk())
                if (block.Kind == ObjectBlock)
                    ids.Add(block.Offset);
            return ids.ToArray();
        }

        public void Dispose()
        {
            _file.Close();
        }

        int Append(byte kind, byte[] data)
        {
            int offset = (int) _file.Length;
            _file.Position = offset;
            _writer.Write(data.Length);
            _writer.Write(kind);
            _writer.Write(data);
            _writer.Flush();
            return offset;
        }

        Block FindObject(int id)
        {
            foreach (Block block in Walk())
                if (block.Offset == id && block.Kind == ObjectBlock)
                    return block;
            throw new DatabaseException(String.Format("No object {0}", id));
        }

        string ReadEntry(Block block, out int id)
        {
            _file.Position = block.Offset + BlockHeader;
            id = _reader.ReadInt32();
            return Encoding.UTF8.GetString(_reader.ReadBytes(block.Length - 4));
        }

        // Every block from the header to the end of the file; the first fault throws.
        List<Block> Walk()
        {
            List<Block> blocks = new List<Block>();
            long end = _file.Length;
            long offset = FileHeader.Length;
            while (offset < end)
            {
                if (end - offset < BlockHeader)
                    throw Fault(offset, "runs past the end of the file");
                Block block = new Block();
                block.Offset = (int) offset;
                _file.Position = offset;
                block.Length = _reader.ReadInt32();
                block.Kind = _reader.ReadByte();
                if (block.Length < 0 || end - offset - BlockHeader < block.Length)
                    throw Fault(offset, "runs past the end of the file");
                if (block.Kind > CatalogBlock)
                    throw Fault(offset, "has an unknown kind");
                blocks.Add(block);
                offset += BlockHeader + block.Length;
            }
            return blocks;
        }

        static DatabaseException Fault(long offset, string what)
        {
            return new DatabaseException(String.Format("Block at {0} {1}", offset, what));
        }

        void Verify()
        {
            List<Block> blocks = Walk();
            foreach (Block block in blocks)
            {
                int id;
                if (block.Kind != CatalogBlock)
                    continue;
                string name = ReadEntry(block, out id);
                if (!blocks.Exists(b => b.Offset == id && b.Kind == ObjectBlock))
                    throw new DatabaseException(String.Format("Catalog entry '{0}' names no object ({1})", name, id));
            }
        }
    }
}
