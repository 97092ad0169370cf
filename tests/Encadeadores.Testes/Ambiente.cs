/*
 * Each instance is a fresh environment. The constructor copies the binaries, writes the config and
 * starts Servidor, and every call then passes Url to Encadeador.exe in a separate process. Log
 * reads the nfse.log that Log.WriteLine appends next to the executable, so it works only after
 * some run has written to it; before that, the read throws FileNotFoundException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace Encadeadores.Testes
{
    // Uma pasta com o Encadeador.exe, o plugin e o App.config do programa com os valores do teste,
    // e o stand-in do webservice da cidade numa porta livre
    internal class Ambiente
    {
        public const string CERTIFICADO = "certificado-teste.pfx";
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "encadeador-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;

        /// <summary>
        /// atraso is how many milliseconds Servidor waits before it processes a lot.
        /// numeroNotaPrefeitura becomes the CNPJ list that
        /// FunGenericas.CarregaParamNumeroNotaPrefeitura reads.
        /// </summary>
        public Ambiente(int atraso = 0, string numeroNotaPrefeitura = "")
        {
            Directory.CreateDirectory(Pasta);
            // These relative paths resolve against the test run's current directory, so the three
            // files and the config must be there; otherwise File.Copy throws.
            foreach (string arquivo in new[] { "Encadeador.exe", "plugin_agilis_cataguases.dll", "nfsecomum.dll" })
                File.Copy(arquivo, Path.Combine(Pasta, arquivo));
            XmlDocument config = new XmlDocument();
            config.Load("Encadeador.exe.config");
            ((XmlElement)config.SelectSingleNode("//add[@key='NumeroNotaPrefeitura']")).SetAttribute("value", numeroNotaPrefeitura);
            ((XmlElement)config.SelectSingleNode("//add[@key='Tentativas']")).SetAttribute("value", "10");
            ((XmlElement)config.SelectSingleNode("//add[@key='Intervalo']")).SetAttribute("value", "300");
            config.Save(Path.Combine(Pasta, "Encadeador.exe.config"));

            // Port 0 lets the system pick a free port. The listener is stopped at once so that
            // Servidor can bind to that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            // The instance is not kept, but its constructor starts listening and hands this
            // instance to a background thread, which keeps it serving for the rest of the test
            // process.
            new AgilisNfseServidor.Servidor(porta, atraso);
            Url = "http://localhost:" + porta + "/";
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Pasta, "nfse.log")); }
        }

        // Envia o lote de exemplo, assinado
        public string Envia(string operacao = "enviar")
        {
            return Roda(operacao, Exemplo("enviar-lote.xml"), Url, Path.GetFullPath(CERTIFICADO), "1234");
        }

        public string Roda(string operacao, string exemplo)
        {
            return Roda(operacao, Exemplo(exemplo), Url);
        }

        // Roda o Encadeador.exe como o usuário o roda e devolve o que ele imprimiu; código de saída diferente de 0 vira exceção
        public string Roda(params string[] args)
        {
            // Each argument is quoted so that a path with spaces stays a single argument.
            string linha = "\"" + string.Join("\" \"", args) + "\"";
            string exe = Path.Combine(Pasta, "Encadeador.exe");
            // Type.GetType finds Mono.Runtime only under Mono, where the executable has to be
            // launched through the mono command.
            ProcessStartInfo info = Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("mono", "\"" + exe + "\" " + linha) : new ProcessStartInfo(exe, linha);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process processo = Process.Start(info))
            {
                string saida = processo.StandardOutput.ReadToEnd();
                string erro = processo.StandardError.ReadToEnd();
                processo.WaitForExit();
                if (processo.ExitCode != 0)
                    throw new InvalidOperationException(erro);
                return saida;
            }
        }

        private static string Exemplo(string nome)
        {
            return Path.GetFullPath(Path.Combine("exemplos", nome));
        }
    }
}
