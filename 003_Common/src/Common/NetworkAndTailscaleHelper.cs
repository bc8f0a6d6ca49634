using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DalmeRo.Common
{
    /// <summary>
    /// Utilitários para acesso a unidades mapeadas e auxílio de rede Tailscale.
    /// </summary>
    public static class NetworkAndTailscaleHelper
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(
            string localName, 
            StringBuilder remoteName, 
            ref int length);

        /// <summary>
        /// Resolve uma unidade de rede mapeada (ex: "Z:\Backup") para seu caminho UNC remoto (ex: "\\SERVIDOR\Share\Backup").
        /// </summary>
        public static string ResolveMappedDriveUnc(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            
            string normalized = path.Trim();
            if (normalized.StartsWith(@"\\"))
                return normalized;

            if (normalized.Length < 2 || normalized[1] != ':')
                return "";

            string driveLetter = normalized.Substring(0, 2);
            StringBuilder sb = new StringBuilder(512);
            int length = sb.Capacity;

            try
            {
                int result = WNetGetConnection(driveLetter, sb, ref length);
                if (result == 0) // ERROR_SUCCESS
                {
                    string networkPath = sb.ToString().TrimEnd('\\');
                    string remainder = normalized.Length > 2 ? normalized.Substring(2).TrimStart('\\') : "";
                    
                    if (string.IsNullOrEmpty(remainder))
                        return networkPath;
                        
                    return Path.Combine(networkPath, remainder);
                }
            }
            catch { /* fallback. */ }

            return "";
        }

        /// <summary>
        /// Verifica se o caminho é de rede (UNC ou mapeada).
        /// </summary>
        public static bool IsUncPath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Trim().StartsWith(@"\\");
        }

        /// <summary>
        /// Extrai o host/IP de um caminho UNC (exemplo: "\\100.64.1.5\BackupRemoto" -> "100.64.1.5").
        /// </summary>
        public static string ExtractHostFromUnc(string uncPath)
        {
            if (string.IsNullOrEmpty(uncPath)) return "";
            string normalized = uncPath.Trim().TrimStart('\\');
            int slashIndex = normalized.IndexOf('\\');
            if (slashIndex > 0)
                return normalized.Substring(0, slashIndex);
            return normalized;
        }

        /// <summary>
        /// Extrai a raiz do compartilhamento a partir de um caminho UNC (exemplo: "\\host\share\folder\..." -> "\\host\share").
        /// </summary>
        public static string ExtractShareRoot(string uncPath)
        {
            if (string.IsNullOrEmpty(uncPath)) return "";
            string normalized = uncPath.Trim().TrimStart('\\');
            string[] parts = normalized.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                return @"\\" + parts[0] + @"\" + parts[1];
            }
            return uncPath.Trim();
        }

        /// <summary>
        /// Realiza teste de conectividade TCP na porta informada (ex: 445 SMB).
        /// </summary>
        public static bool TestTcpPort(string host, int port, int timeoutMs)
        {
            if (string.IsNullOrEmpty(host)) return false;
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult asyncResult = tcp.BeginConnect(host.Trim(), port, null, null);
                    bool success = asyncResult.AsyncWaitHandle.WaitOne(timeoutMs);
                    if (success && tcp.Connected)
                    {
                        try { tcp.EndConnect(asyncResult); } catch {}
                        return true;
                    }
                }
            }
            catch { /* ignore connection errors */ }
            return false;
        }

        /// <summary>
        /// Verifica se a conectividade com o servidor foi estabelecida. Se não foi e a opção AutoStart for true,
        /// tenta executar 'tailscale up' via linha de comando para ativar/disparar o túnel VPN.
        /// </summary>
        public static bool EnsureTailscaleConnectivity(string serverIp, string tailscaleExePath, bool autoStart, int timeoutMs, Action<string> log)
        {
            if (string.IsNullOrEmpty(serverIp)) return false;

            // checar porta 445 SMB
            if (TestTcpPort(serverIp, 445, timeoutMs))
            {
                return true;
            }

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
                            if (!p.WaitForExit(15000)) // espera max 15 seg
                            {
                                try { p.Kill(); } catch { }
                            }
                        }

                        // aguardar estabelecimento do túnel VPN
                        System.Threading.Thread.Sleep(4000);
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log("Aviso ao tentar iniciar Tailscale: " + ex.Message);
                    }

                    // reverificar conectividade TCP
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
        /// Tenta efetuar conexão SMB no compartilhamento raiz com as credenciais fornecidas.
        /// </summary>
        public static bool ConnectSmbShare(string uncPath, string username, string password, out string error)
        {
            error = "";
            if (!IsUncPath(uncPath)) return true;

            string shareRoot = ExtractShareRoot(uncPath);
            if (string.IsNullOrEmpty(username))
            {
                // sem credenciais configuradas, verifique se já temos acesso direto.
                if (Directory.Exists(uncPath) || Directory.Exists(shareRoot))
                    return true;

                error = "Sem acesso ao compartilhamento " + shareRoot + " (credenciais não configuradas).";
                return false;
            }

            // efetuar autenticação via comando net use (senha "*": lida da entrada padrão, fora da linha de comando)
            try
            {
                string arguments = string.Format("use {0} * /USER:{1} /PERSISTENT:NO", 
                    QuoteArgument(shareRoot), 
                    QuoteArgument(username));

                ProcessStartInfo psi = new ProcessStartInfo("net.exe", arguments);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (Process p = Process.Start(psi))
                {
                    p.StandardInput.WriteLine(password ?? "");
                    p.StandardInput.Close();
                    string stdout = p.StandardError.ReadToEnd();
                    p.WaitForExit(8000);
                    if (p.ExitCode == 0)
                    {
                        return true;
                    }
                    else
                    {
                        // se deu erro porque já há sessão estabelecida com outras credenciais (erro 2401 ou 1219), tentamos verificar do mesmo jeito:
                        if (Directory.Exists(uncPath) || Directory.Exists(shareRoot))
                        {
                            return true;
                        }
                        error = string.IsNullOrEmpty(stdout) ? "net use retornou código " + p.ExitCode : stdout.Trim();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Coloca o valor entre aspas, escapando aspas e barras invertidas finais para a linha de comando.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? "")
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                sb.Append(ch);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Detecta se a edição do Windows instalada no computador é um Windows Server (Server, Datacenter, Standard, etc).
        /// </summary>
        public static bool IsWindowsServerOs()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProductType FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        if (os["ProductType"] != null)
                        {
                            int productType = Convert.ToInt32(os["ProductType"]);
                            // Product Types: 1 = Workstation, 2 = Domain Controller, 3 = Server
                            return productType != 1;
                        }
                    }
                }
            }
            catch { /* fallback to registry check */ }

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        object instType = key.GetValue("InstallationType");
                        if (instType != null && instType.ToString().IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { /* ignore */ }

            return false;
        }
    }
}
