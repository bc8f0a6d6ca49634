using System;
using System.Security.Cryptography;
using System.Text;

namespace DalmeRo.Common
{
    /// <summary>
    /// Camada de proteção de senhas e segredos usando Windows DPAPI (System.Security.Cryptography.ProtectedData)
    /// com escopo DataProtectionScope.LocalMachine.
    /// </summary>
    public static class SecretCrypto
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BRINENO_Backup_Total_DPAPI_v1_Salt_2026");

        /// <summary>
        /// Criptografa texto plano e retorna a representação Base64 segura
        /// </summary>
        public static string ProtectString(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }

            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(protectedBytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Descriptografa string Base64 protegida via DPAPI
        /// </summary>
        public static string UnprotectString(string encryptedBase64)
        {
            if (string.IsNullOrEmpty(encryptedBase64))
            {
                return "";
            }

            try
            {
                byte[] protectedBytes = Convert.FromBase64String(encryptedBase64);
                byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return "";
            }
        }
    }
}
