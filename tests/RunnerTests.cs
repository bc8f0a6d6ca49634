/*
 * Runs the runner executable end to end. Each test saves a config with ConfigStore, runs the
 * runner in a temp work directory, and checks its exit code, the StatusStore counters and the
 * files it leaves. The tests expect drive letters and UNC paths to resolve to folders under that
 * work directory, as Hd and the share folder show. xUnit builds a new instance for every test, so
 * the work dir, data dir and source tree are new each time.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using DalmeRo.Common;
using Xunit;

namespace DalmeRo.Tests
{
    /// <summary>O runner como processo, com os stand-ins de WMI e robocopy, num diretório de trabalho temporário.</summary>
    public class RunnerTests
    {
        private readonly string work = Host.NewDir();
        private readonly string src;

        /// <summary>
        /// Builds the source tree. a.txt (5 bytes) and sub/b.txt (6 bytes) are the files expected
        /// to be copied; $RECYCLE.BIN and pagefile.sys are there to be excluded.
        /// </summary>
        public RunnerTests()
        {
            Host.UseNewDataDir();
            src = Path.Combine(work, "src");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            Directory.CreateDirectory(Path.Combine(src, "$RECYCLE.BIN"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "world!");
            File.WriteAllText(Path.Combine(src, "$RECYCLE.BIN", "lixo.txt"), "x");
            File.WriteAllText(Path.Combine(src, "pagefile.sys"), "swap");
        }

        /// <summary>
        /// Writes the disk list into work, adds any extra sources and binds the destination to the
        /// first listed non-internal drive, which is E:.
        /// </summary>
        private BackupConfig HdConfig(params string[] sources)
        {
            HardwareIdTests.PlugDisks(work);
            BackupConfig cfg = Host.ConfigWithSource(src);
            // Extra sources reuse the subfolder name "Dados"; the backup test expects the second
            // one to land in Dados_2.
            foreach (string s in sources) cfg.Sources.Add(new BackupSource { Path = s, DestinationSubfolder = "Dados" });
            cfg.Destination.AuthorizedDrive = HardwareIdHelper.EnumerateDrives(false)[0].ToAuthorizedDriveInfo();
            return cfg;
        }

        private string Hd(params string[] parts)
        {
            // Maps a path on E: to work/E:\/BRINENO_Backup_Total/..., which is where the tests
            // expect the backup tree.
            return Path.Combine(work, "E:\\", "BRINENO_Backup_Total", Path.Combine(parts));
        }

        [Fact]
        public void BackupToAuthorizedHdCopiesMirrorsAndExcludes()
        {
            string src2 = Path.Combine(work, "src2");
            Directory.CreateDirectory(src2);
            File.WriteAllText(Path.Combine(src2, "c.txt"), "c");
            BackupConfig cfg = HdConfig(src2);
            ConfigStore.Save(cfg);

            Assert.Equal(0, Host.Runner("--run", work));
            BackupRunStatus st = StatusStore.Load();
            Assert.Equal("Success", st.LastResult);
            // 3 files and 12 bytes: a.txt 5 + b.txt 6 + c.txt 1. The recycle bin and pagefile add
            // nothing.
            Assert.Equal(3, st.TotalFilesCopied);
            Assert.Equal(12, st.TotalBytesCopied);
            Assert.Equal("world!", File.ReadAllText(Hd("Dados", "sub", "b.txt")));
            Assert.True(File.Exists(Hd("Dados_2", "c.txt")));
            Assert.False(Directory.Exists(Hd("Dados", "$RECYCLE.BIN")));
            Assert.False(File.Exists(Hd("Dados", "pagefile.sys")));
            Assert.True(File.Exists(Hd("_logs", "sync_Dados.log")));
            Assert.True(File.Exists(Hd("brineno_backup_history.log")));

            // A second run with nothing changed copies zero files.
            Assert.Equal(0, Host.Runner("--run", work));
            Assert.Equal(0, StatusStore.Load().TotalFilesCopied);

            // Incremental mantém no destino o que sumiu da origem; Espelho apaga
            File.Delete(Path.Combine(src, "a.txt"));
            cfg.Options.CopyMode = CopyMode.Incremental;
            // Each mode change is saved before its run, because the runner reads the config from
            // disk.
            ConfigStore.Save(cfg);
            Assert.Equal(0, Host.Runner("--run", work));
            Assert.True(File.Exists(Hd("Dados", "a.txt")));
            cfg.Options.CopyMode = CopyMode.Mirror;
            ConfigStore.Save(cfg);
            Assert.Equal(0, Host.Runner("--run", work));
            Assert.False(File.Exists(Hd("Dados", "a.txt")));
        }

        [Fact]
        public void DryRunCountsButCopiesNothing()
        {
            ConfigStore.Save(HdConfig());

            Assert.Equal(0, Host.Runner("--dry-run", work));
            // The dry run counts src's two files, a.txt and b.txt, yet creates no Dados folder.
            Assert.Equal(2, StatusStore.Load().TotalFilesCopied);
            Assert.False(Directory.Exists(Hd("Dados")));
        }

        [Fact]
        public void BackupToNetworkShareNeedsTheServer()
        {
            BackupConfig cfg = Host.ConfigWithSource(src);
            cfg.Destination.Type = DestinationType.TailscaleNetworkShare;
            cfg.Destination.RemoteSharePath = @"\\127.0.0.1\Backups";
            cfg.Destination.RemoteUsername = "backup";
            // The password is saved encrypted. The asserts at the end check that it reaches
            // net.exe only on standard input.
            cfg.Destination.EncryptedRemotePassword = SecretCrypto.ProtectString("s3nha forte");
            ConfigStore.Save(cfg);
            // The share path is created as a folder under work, so the copy has somewhere to land.
            Directory.CreateDirectory(Path.Combine(work, @"\\127.0.0.1\Backups"));

            // With no listener on loopback port 445 the runner exits with 3.
            Assert.Equal(3, Host.Runner("--run", work));

            // Um net.exe à frente no PATH anota a linha de comando e a entrada padrão e repassa ao stand-in
            string rec;
            // rec receives the recorder's folder, where the args and stdin files are written.
            var path = Host.ScriptFirstInPath("net.exe", "d=$(dirname \"$0\"); echo \"$*\" > \"$d/args\"; tee \"$d/stdin\" | \""
                + Path.Combine(Host.Stubs, "net.exe") + "\" \"$@\"", out rec);

            // A listener on loopback port 445 is what turns exit 3 into 0 here. It is stopped in
            // finally so the port is freed even when the assert fails.
            TcpListener smb = new TcpListener(IPAddress.Loopback, 445);
            smb.Start();
            try
            {
                Assert.Equal(0, Host.Runner("--run", work, path));
            }
            finally
            {
                smb.Stop();
            }
            // The password must be absent from the command line and must arrive whole on standard
            // input.
            Assert.DoesNotContain("s3nha", File.ReadAllText(Path.Combine(rec, "args")));
            Assert.Equal("s3nha forte", File.ReadAllText(Path.Combine(rec, "stdin")).TrimEnd());
            Assert.Equal("hello", File.ReadAllText(Path.Combine(work, @"\\127.0.0.1\Backups", "BRINENO_Backup_Total", "Dados", "a.txt")));
        }

        [Fact]
        public void MissingSourceIsCountedAsError()
        {
            // This path is never created.
            string missing = Path.Combine(work, "nao_existe");
            ConfigStore.Save(HdConfig(missing));
            // One missing source next to a good one gives exit 1 and Warning.
            Assert.Equal(1, Host.Runner("--run", work));
            Assert.Equal("Warning", StatusStore.Load().LastResult);

            // When the only source is missing the result becomes Error, still with exit 1.
            BackupConfig onlyMissing = HdConfig();
            onlyMissing.Sources[0].Path = missing;
            ConfigStore.Save(onlyMissing);
            Assert.Equal(1, Host.Runner("--run", work));
            Assert.Equal("Error", StatusStore.Load().LastResult);
        }
    }
}
