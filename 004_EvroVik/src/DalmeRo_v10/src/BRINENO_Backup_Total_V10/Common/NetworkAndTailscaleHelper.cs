using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace DalmeRo.Common
{
    public static class NetworkAndTailscaleHelper
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// Resolve uma letra de unidade de rede mapeada para seu caminho UNC.
        /// Retorna string vazia se a letra não estiver mapeada.
        /// </summary>
        public static string ResolveMappedDriveUnc(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string p = path.Trim();
            if (p.StartsWith(@"\\")) return p; // Já é UNC

            // Verifica se é "X:\..."
            if (p.Length >= 2 && p[1] == ':')
            {
                string drive = p.Substring(0, 2);
                StringBuilder sb = new StringBuilder(512);
                int length = sb.Capacity;
                try
                {
                    int result = WNetGetConnection(drive, sb, ref length);
                    if (result == 0 /* NO_ERROR */)
                    {
                        string uncRoot = sb.ToString().TrimEnd('\\');
                        string remainder = p.Length > 2 ? p.Substring(2).TrimStart('\\') : "";
                        return string.IsNullOrEmpty(remainder) ? uncRoot : Path.Combine(uncRoot, remainder);
                    }
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// Verifica se um caminho é UNC (\\servidor\compartilhamento).
        /// </summary>
        public static bool IsUncPath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Trim().StartsWith(@"\\");
        }

        /// <summary>
        /// Extrai o nome ou IP do servidor de um caminho UNC (\\servidor\share).
        /// Ex: \\203.0.113.10\COMPARTILHAMENTO -> 203.0.113.10
        /// </summary>
        public static string ExtractHostFromUnc(string uncPath)
        {
            if (string.IsNullOrEmpty(uncPath)) return "";
            string p = uncPath.Trim().TrimStart('\\');
            int firstSlash = p.IndexOf('\\');
            if (firstSlash <= 0) return p;
            return p.Substring(0, firstSlash);
        }

        /// <summary>
        /// Extrai o diretório raiz do compartilhamento de um caminho UNC.
        /// Ex: \\203.0.113.10\COMPARTILHAMENTO\DIRETORIO -> \\203.0.113.10\COMPARTILHAMENTO
        /// </summary>
        public static string ExtractShareRoot(string uncPath)
        {
            if (string.IsNullOrEmpty(uncPath)) return "";
            string p = uncPath.Trim().TrimStart('\\');
            string[] parts = p.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                return @"\\" + parts[0] + @"\" + parts[1];
            }
            return uncPath.Trim();
        }

        /// <summary>
        /// Testa conectividade TCP com timeout em milissegundos.
        /// </summary>
        public static bool TestTcpPort(string host, int port, int timeoutMs)
        {
            if (string.IsNullOrEmpty(host)) return false;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect(host.Trim(), port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(timeoutMs);
                    if (success && client.Connected)
                    {
                        try { client.EndConnect(result); } catch { }
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Se a porta 445 estiver bloqueada e o ativador automático estiver habilitado, executa 'tailscale up' em modo estático e aguarda.
        /// </summary>
        public static bool EnsureTailscaleConnectivity(string serverIp, string tailscaleExePath, bool autoStart, int timeoutMs, Action<string> log)
        {
            if (string.IsNullOrEmpty(serverIp)) return false;

            // 1. Teste rápido de conexão TCP porta 445
            if (TestTcpPort(serverIp, 445, timeoutMs))
            {
                return true;
            }

            // 2. Se auto-start estiver habilitado, tenta ativar o Tailscale
            if (autoStart)
            {
                string exe = string.IsNullOrEmpty(tailscaleExePath) ? @"C:\Program Files\Tailscale\tailscale.exe" : tailscaleExePath;
                if (File.Exists(exe))
                {
                    if (log != null) log("Porta 445 inacessível em " + serverIp + ". Tentando ativar Tailscale...");
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo(exe, "up --unattended --accept-dns=false");
                        psi.CreateNoWindow = true;
                        psi.UseShellExecute = false;
                        psi.RedirectStandardOutput = true;
                        psi.RedirectStandardError = true;

                        using (Process p = Process.Start(psi))
                        {
                            if (!p.WaitForExit(15000)) // Aguarda até 15 seg
                            {
                                try { p.Kill(); } catch { }
                            }
                        }
                        // Aguarda 4 segundos para o roteamento Tailscale se estabilizar
                        System.Threading.Thread.Sleep(4000);
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log("Aviso ao tentar iniciar Tailscale: " + ex.Message);
                    }

                    // 3. Reteste pós-ativação
                    if (TestTcpPort(serverIp, 445, timeoutMs))
                    {
                        return true;
                    }
                }
                else
                {
                    if (log != null) log("Executável do Tailscale não encontrado em: " + exe);
                }
            }
            return false;
        }

        /// <summary>
        /// Mapeia um compartilhamento SMB via 'net use' com credenciais antes de acessar arquivos, se configurado.
        /// </summary>
        public static bool ConnectSmbShare(string uncPath, string username, string password, out string error)
        {
            error = "";
            if (!IsUncPath(uncPath)) return true; // Não é rede

            string shareRoot = ExtractShareRoot(uncPath);
            if (string.IsNullOrEmpty(username))
            {
                // Sem usuário, tenta acessar com credenciais atuais
                if (Directory.Exists(uncPath) || Directory.Exists(shareRoot)) return true;
                error = "Sem acesso ao compartilhamento " + shareRoot + " (credenciais não configuradas).";
                return false;
            }

            try
            {
                // Senha "*": o net.exe a lê da entrada padrão, fora da linha de comando
                string args = string.Format(@"use ""{0}"" * /USER:""{1}"" /PERSISTENT:NO", EscapeArgument(shareRoot), EscapeArgument(username));
                ProcessStartInfo psi = new ProcessStartInfo("net.exe", args);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (Process p = Process.Start(psi))
                {
                    p.StandardInput.WriteLine(password ?? "");
                    p.StandardInput.Close();
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit(8000);
                    if (p.ExitCode == 0)
                    {
                        return true;
                    }
                    // Se o comando falhou mas o compartilhamento já está acessível, segue normalmente
                    if (Directory.Exists(uncPath) || Directory.Exists(shareRoot))
                    {
                        return true;
                    }
                    error = string.IsNullOrEmpty(err) ? ("net use retornou código " + p.ExitCode) : err.Trim();
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Escapa um valor para uso dentro de um argumento entre aspas na linha de comando.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Verifica se o Windows atual é Windows Server (ProductType != 1 significa Server ou Domain Controller).
        /// </summary>
        public static bool IsWindowsServerOs()
        {
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT ProductType FROM Win32_OperatingSystem"))
                {
                    foreach (System.Management.ManagementObject os in searcher.Get())
                    {
                        if (os["ProductType"] != null)
                        {
                            int productType = Convert.ToInt32(os["ProductType"]);
                            return productType != 1; // 1 = Workstation, 2 = Domain Controller, 3 = Server
                        }
                    }
                }
            }
            catch { }

            // Fallback: verifica InstallationType no registro
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        object installType = key.GetValue("InstallationType");
                        if (installType != null && installType.ToString().IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
