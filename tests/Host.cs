using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using DalmeRo.Common;
using Xunit;

// Registro do Mono, pasta de tarefas e pastas de unidade são compartilhados entre processos.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalmeRo.Tests
{
    /// <summary>
    /// Ajudantes: pasta de saída dos programas, pastas temporárias e execução dos .exe sob mono.
    /// </summary>
    internal static class Host
    {
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "bin"));
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "stubs"));

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "brineno_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Aponta a pasta de dados deste processo (e dos filhos) para uma pasta nova.</summary>
        public static string UseNewDataDir()
        {
            string data = Path.Combine(NewDir(), "data");
            Environment.SetEnvironmentVariable("BRINENO_BACKUP_DATA_DIR", data);
            return data;
        }

        public static Process Start(string exe, string args, string workDir, IDictionary<string, string> env = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = workDir;
            if (env != null)
                foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        public static int Run(string exe, string args, string workDir, IDictionary<string, string> env = null)
        {
            using (Process p = Start(exe, args, workDir, env))
            {
                Assert.True(p.WaitForExit(120000), exe + " não terminou");
                return p.ExitCode;
            }
        }

        /// <summary>O desinstalador apaga a própria pasta (cmd.exe) 2 s depois de terminar: espera até 10 s.</summary>
        public static void AssertRemovedSoon(string dir)
        {
            for (int i = 0; i < 40 && Directory.Exists(dir); i++) System.Threading.Thread.Sleep(250);
            Assert.False(Directory.Exists(dir));
        }

        /// <summary>Roda um comando do host e devolve o que ele escreveu.</summary>
        public static string Output(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>Um script bash NAME numa pasta nova (dir) à frente do PATH: devolve o ambiente dos filhos com esse PATH.</summary>
        public static IDictionary<string, string> ScriptFirstInPath(string name, string body, out string dir)
        {
            dir = NewDir();
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, "#!/usr/bin/env bash\n" + body + "\n");
            Output("chmod", "+x \"" + file + "\"");
            return new Dictionary<string, string> { { "PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH") } };
        }

        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct XClientMessageEvent
        {
            public int type;
            public IntPtr serial;
            public int send_event;
            public IntPtr display, window, message_type;
            public int format;
            public IntPtr data0, data1;
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent ev);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

        /// <summary>O X da barra de título: manda à janela WM_DELETE_WINDOW (sob Xvfb não há gerenciador de janelas).</summary>
        public static void RequestClose(string windowId)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XClientMessageEvent ev = new XClientMessageEvent { type = 33, display = display, window = new IntPtr(long.Parse(windowId)), format = 32 };
            ev.message_type = XInternAtom(display, "WM_PROTOCOLS", false);
            ev.data0 = XInternAtom(display, "WM_DELETE_WINDOW", false);
            XSendEvent(display, ev.window, false, IntPtr.Zero, ref ev);
            XCloseDisplay(display);
        }

        public static int Runner(string args, string workDir, IDictionary<string, string> env = null)
        {
            return Run(Path.Combine(Bin, AppConstants.RunnerExeName), args, workDir, env);
        }

        /// <summary>Config configurada com uma origem local habilitada.</summary>
        public static BackupConfig ConfigWithSource(string sourcePath)
        {
            BackupConfig cfg = new BackupConfig();
            cfg.Configured = true;
            cfg.Sources.Add(new BackupSource { Path = sourcePath, DestinationSubfolder = "Dados" });
            return cfg;
        }
    }
}
