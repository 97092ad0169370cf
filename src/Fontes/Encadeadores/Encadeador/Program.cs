/*
 * Loads the plugin assembly named by the "Plugin" app setting, creates its concrete IPluginSolucao
 * implementation and sends one command-line operation to it. "versao" and "urls" need only the
 * plugin. Every other operation needs an existing XML file in args[1], which Le deserializes into
 * the matching nfsetipos request type, plus an optional URL (the homologation URL by default) and
 * an optional PFX certificate with password. The plugin writes its answer into a ref string, which
 * is printed. The exit code is 0 when an operation runs and 1 for usage errors.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace Encadeador
{
    // O encadeador: carrega o plugin da cidade (App.config, Plugin), lê da linha de comando a operação e o envelope
    // do ERP, chama o plugin e imprime a resposta
    public class Program
    {
        private const string USO = "Uso: Encadeador.exe <operacao> [envelope.xml] [url] [certificado.pfx senha]\n" +
                                   "Operações: versao, urls, enviar, enviar-sincrono, consultar-lote, consultar-rps, consultar-faixa, cancelar";

        public static int Main(string[] args)
        {
            // The path is built from the executable's directory, so the setting names a file next
            // to the program, whatever the working directory is.
            Assembly dll = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["Plugin"]));
            IPluginSolucao plugin = null;
            // Each concrete type assignable to IPluginSolucao is instantiated, so if several
            // qualify, the last one in GetTypes order is kept; Activator needs a public
            // parameterless constructor.
            foreach (Type tipo in dll.GetTypes())
            {
                if (typeof(IPluginSolucao).IsAssignableFrom(tipo) && !tipo.IsAbstract)
                    plugin = (IPluginSolucao)Activator.CreateInstance(tipo);
            }

            string operacao = args.Length > 0 ? args[0] : "";
            string resposta = "";
            string producao = "";
            string homologacao = "";
            // The URLs are read before any branch, since "urls" prints them and the default target
            // below uses homologacao.
            plugin.RetornaURLs(ref producao, ref homologacao);
            if (operacao == "versao")
            {
                plugin.Versao(ref resposta);
                Console.WriteLine(resposta);
                return 0;
            }
            if (operacao == "urls")
            {
                Console.WriteLine("producao: " + producao);
                Console.WriteLine("homologacao: " + homologacao);
                return 0;
            }

            // This check comes after versao and urls, so those two run without a file; a missing
            // operation (empty string) also ends here.
            if (args.Length < 2 || !File.Exists(args[1]))
            {
                Console.Error.WriteLine(USO);
                return 1;
            }

            // Example: "Encadeador.exe enviar lote.xml" sends to the homologation URL with
            // certificado left null.
            string url = args.Length > 2 ? args[2] : homologacao;
            // Only when args[4] is absent is null passed as the password.
            X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[3], args.Length > 4 ? args[4] : null) : null;

            switch (operacao)
            {
                case "enviar":
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "enviar-sincrono":
                    // Tentativas and Intervalo are parsed only for this operation; int.Parse
                    // throws if either setting is missing or not numeric.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado,
                                                        int.Parse(ConfigurationManager.AppSettings["Tentativas"]),
                                                        int.Parse(ConfigurationManager.AppSettings["Intervalo"]), ref resposta);
                    break;
                case "consultar-lote":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "consultar-rps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "consultar-faixa":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                // An unknown operation reaches this only after a valid file was given in args[1].
                default:
                    Console.Error.WriteLine(USO);
                    return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// The file's root element must match T's XmlRoot (or type) name and namespace, or
        /// Deserialize throws InvalidOperationException; the using block closes the stream either
        /// way.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (FileStream stream = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
