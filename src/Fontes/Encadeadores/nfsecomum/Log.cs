using System;
using System.IO;

namespace Funcoes
{
    public class Log
    {
        // Acrescenta a hora e o texto ao arquivo de log ao lado do programa em execução
        public static void WriteLine(string texto)
        {
            string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nfse.log");
            File.AppendAllText(arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + texto + Environment.NewLine);
        }
    }
}
