using System;
using System.Security.Cryptography;
using System.Text;

namespace SyraRio
{
    /// <summary>
    /// Conversões de base numérica, base64 e hash SHA-1 usadas na autenticação com o web service.
    /// </summary>
    public static class BaseConverter
    {
        private const string DIGITOS = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Converte um número decimal para a base informada (dígitos 0-9A-Z).
        /// </summary>
        public static string DecimalToBase(long valor, int baseDestino)
        {
            if (valor == 0)
            {
                return "0";
            }

            string retorno = "";
            long resto = Math.Abs(valor);

            while (resto > 0)
            {
                retorno = DIGITOS[(int)(resto % baseDestino)] + retorno;
                resto = resto / baseDestino;
            }

            return valor < 0 ? "-" + retorno : retorno;
        }

        /// <summary>
        /// Codifica o texto (UTF-8) em base64.
        /// </summary>
        public static string base64Encode(string texto)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(texto));
        }

        /// <summary>
        /// Decodifica o base64 para texto (UTF-8).
        /// </summary>
        public static string base64Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Retorna o hash SHA-1 (hexadecimal minúsculo) dos bytes UTF-8 do texto.
        /// </summary>
        public static string sha1ApplyHash(string texto)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha1.ComputeHash(Encoding.UTF8.GetBytes(texto)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
