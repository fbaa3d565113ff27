using System;
using System.IO;
using System.Reflection;
using System.Threading;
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

        /// <summary>The FTP accounts Init gives, user and password.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> FtpAccounts = new System.Collections.Generic.Dictionary<string, string>
        {
            { "upl", "upl-pwd" }, { "dwl", "dwl-pwd" }, { "updfw", "updfw-pwd" }, { "confrec", "confrec-pwd" }, { "updrec", "updrec-pwd" },
        };

        public readonly string Root = Path.Combine(Path.GetTempPath(), "drarivel-" + Guid.NewGuid().ToString("N"));
        public readonly ProtocolHelper Helper = new ProtocolHelper();

        public string TmpFolder { get { return Path.Combine(Root, "tmp"); } }
        public string TmpFrwFolder { get { return Path.Combine(Root, "tmpfrw"); } }
        public string LogFolder { get { return Path.Combine(Root, "log"); } }

        public Host()
        {
            Directory.CreateDirectory(Root);
            int result = Helper.Init(TmpFolder, TmpFrwFolder, "2", DefaultPwd, "300", "100",
                "upl", FtpAccounts["upl"], "dwl", FtpAccounts["dwl"], "updfw", FtpAccounts["updfw"],
                "confrec", FtpAccounts["confrec"], "updrec", FtpAccounts["updrec"],
                LogFolder, 1, 12, 5000, 0, 1, 0, null);
            Assert.Equal(0, result);
        }

        private readonly ManualResetEvent _ended = new ManualResetEvent(false);
        private Tuple<OpResult, int> _result;

        /// <summary>An End event handler that records the result.</summary>
        public void Ended(OpResult result, int code)
        {
            _result = Tuple.Create(result, code);
            _ended.Set();
        }

        public void EndedWithArgs(OpResult result, int code, object[] args)
        {
            Ended(result, code);
        }

        /// <summary>
        /// Runs the Begin call with Ended subscribed to the End event named, and waits for it.
        /// The handler is taken off again: the library raises an event with one subscriber only.
        /// </summary>
        public Tuple<OpResult, int> Wait(string endEvent, Func<bool> begin, int seconds = 120)
        {
            EventInfo info = typeof(ProtocolHelper).GetEvent(endEvent);
            Delegate handler = Delegate.CreateDelegate(info.EventHandlerType, this, info.EventHandlerType.GetMethod("Invoke").GetParameters().Length == 3 ? "EndedWithArgs" : "Ended");
            _ended.Reset();
            info.AddEventHandler(Helper, handler);
            try
            {
                Assert.True(begin());
                Assert.True(_ended.WaitOne(seconds * 1000), "no " + endEvent);
            }
            finally
            {
                info.RemoveEventHandler(Helper, handler);
            }
            return _result;
        }

        /// <summary>True once the condition holds, within 30 s.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            return condition();
        }

        public void Dispose()
        {
            Helper.Close();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
