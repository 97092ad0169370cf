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
            string operacao = args.Length > 0 ? args[0] : "";
            Type tipoEnvelope = null;
            switch (operacao)
            {
                case "enviar":
                case "enviar-sincrono":
                    tipoEnvelope = typeof(nfsetipos.BeltaroEnviarLoteRpsEnvio);
                    break;
                case "consultar-lote":
                    tipoEnvelope = typeof(nfsetipos.BeltaroConsultarLoteRpsEnvio);
                    break;
                case "consultar-rps":
                    tipoEnvelope = typeof(nfsetipos.BeltaroConsultarNfseRpsEnvio);
                    break;
                case "consultar-faixa":
                    tipoEnvelope = typeof(nfsetipos.BeltaroConsultarNfseEnvio);
                    break;
                case "cancelar":
                    tipoEnvelope = typeof(nfsetipos.BeltaroCancelarNfseEnvio);
                    break;
                case "versao":
                case "urls":
                    break;
                default:
                    Console.Error.WriteLine(USO);
                    return 1;
            }
            if (tipoEnvelope != null && (args.Length < 2 || !File.Exists(args[1])))
            {
                Console.Error.WriteLine(USO);
                return 1;
            }

            Assembly dll = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["Plugin"]));
            IPluginSolucao plugin = null;
            foreach (Type tipo in dll.GetTypes())
            {
                if (typeof(IPluginSolucao).IsAssignableFrom(tipo) && !tipo.IsAbstract)
                    plugin = (IPluginSolucao)Activator.CreateInstance(tipo);
            }

            string resposta = "";
            string producao = "";
            string homologacao = "";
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

            object envio;
            using (FileStream arquivo = File.OpenRead(args[1]))
                envio = new XmlSerializer(tipoEnvelope).Deserialize(arquivo);
            string url = args.Length > 2 ? args[2] : homologacao;
            X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[3], args.Length > 4 ? args[4] : null) : null;

            switch (operacao)
            {
                case "enviar":
                    plugin.BeltaroEnviarLoteRps((nfsetipos.BeltaroEnviarLoteRpsEnvio)envio, url, certificado, ref resposta);
                    break;
                case "enviar-sincrono":
                    plugin.BeltaroEnviarLoteRpsSincrono((nfsetipos.BeltaroEnviarLoteRpsEnvio)envio, url, certificado,
                                                        int.Parse(ConfigurationManager.AppSettings["Tentativas"]),
                                                        int.Parse(ConfigurationManager.AppSettings["Intervalo"]), ref resposta);
                    break;
                case "consultar-lote":
                    plugin.BeltaroConsultarLoteRps((nfsetipos.BeltaroConsultarLoteRpsEnvio)envio, url, certificado, ref resposta);
                    break;
                case "consultar-rps":
                    plugin.BeltaroConsultarNfseRps((nfsetipos.BeltaroConsultarNfseRpsEnvio)envio, url, certificado, ref resposta);
                    break;
                case "consultar-faixa":
                    plugin.BeltaroConsultarNfse((nfsetipos.BeltaroConsultarNfseEnvio)envio, url, certificado, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse((nfsetipos.BeltaroCancelarNfseEnvio)envio, url, certificado, ref resposta);
                    break;
            }
            Console.WriteLine(resposta);
            return 0;
        }
    }
}
