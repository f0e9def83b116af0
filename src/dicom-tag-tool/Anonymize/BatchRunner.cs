using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DicomTagTool
{
    class RunOptions
    {
        public string Root;
        public string Filter = "*.*";
        public bool GenerateNewUid;
        public List<TagRule> Rules;
        public AnonOptions Anon;       // null = 不做匿名化
        public int Threads = Environment.ProcessorCount;
    }

    class RunStats
    {
        public int Scanned, Dicom, Modified, Skipped, Failed;
    }
}
