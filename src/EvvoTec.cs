/*
 * Stores sync jobs in a tab-separated text file, one job per line. SyncJob.Line writes the five
 * configured fields and SyncStore.Load reads them back in that order, so runtime state such as
 * Status, Fails and run times starts fresh after each load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvvoTec
{
    internal class SyncJob
    {
        public string Name;
        public string Remote;
        public string RemotePath;
        public string Local;
        public int Interval = 5;
        public bool Running;
        public string Status = "Aguardando";
        public string LastError = "";
        public bool Failed;
        public int Fails;
        public DateTime NextRun = DateTime.MinValue;
        public DateTime LastOk = DateTime.MinValue;

        /// <summary>
        /// Field order must match the indexes Load reads, and a tab inside any value would shift
        /// the later columns on reload.
        /// </summary>
        public string Line()
        {
            return Name + "\t" + Remote + "\t" + RemotePath + "\t" + Local + "\t" + Interval;
        }
    }

    internal static class SyncStore
    {
        public static string File_ { get { return Path.Combine(P.DataDir, "sincronizacao.txt"); } }

        public static List<SyncJob> Load()
        {
            List<SyncJob> l = new List<SyncJob>();
            if (!File.Exists(File_)) return l;
            foreach (string line in File.ReadAllLines(File_))
            {
                string[] p = line.Split('\t');
                // Lines with fewer than five fields are skipped, and any extra fields are ignored.
                if (p.Length < 5) continue;
                // A missing, non-numeric, zero or negative interval becomes 5, so both "0" and
                // "abc" load as 5.
                int iv; int.TryParse(p[4], out iv); if (iv < 1) iv = 5;
                l.Add(new SyncJob { Name = p[0], Remote = p[1], RemotePath = p[2], Local = p[3], Interval = iv });
            }
            return l;
        }

        public static void Save(List<SyncJob> l)
        {
            // The folder is created first so the write does not fail when it does not exist yet.
            Directory.CreateDirectory(P.DataDir);
            File.WriteAllLines(File_, l.Select(j => j.Line()).ToArray());
        }
    }
}
