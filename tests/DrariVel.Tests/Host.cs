using System;
using System.IO;
using calravia.DrariVel;
using Xunit;

namespace DrariVel.Tests
{
    /// <summary>
    /// A ProtocolHelper started as a host starts it: Init with its own temp and log folders, log
    /// level 1; Dispose closes it and removes the folders.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string DefaultPwd = "inner-pwd";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "drarivel-" + Guid.NewGuid().ToString("N"));
        public readonly ProtocolHelper Helper = new ProtocolHelper();

        public string TmpFolder { get { return Path.Combine(Root, "tmp"); } }
        public string TmpFrwFolder { get { return Path.Combine(Root, "tmpfrw"); } }
        public string LogFolder { get { return Path.Combine(Root, "log"); } }

        public Host()
        {
            Directory.CreateDirectory(Root);
            int result = Helper.Init(TmpFolder, TmpFrwFolder, "2", DefaultPwd, "300", "100",
                "upl", "upl-pwd", "dwl", "dwl-pwd", "updfw", "updfw-pwd", "confrec", "confrec-pwd", "updrec", "updrec-pwd",
                LogFolder, 1, 12, 5000, 0, 1, 0, null);
            Assert.Equal(0, result);
        }

        public void Dispose()
        {
            Helper.Close();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
