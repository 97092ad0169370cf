using System.Configuration;

namespace Funcoes
{
    public class FunGenericas
    {
        // Número da NFS-e como inteiro simples, sem os zeros com que a prefeitura o completa até 15 dígitos
        public static string retornaNumeroNfse(string numero)
        {
            if (string.IsNullOrEmpty(numero))
                return numero;
            string semZeros = numero.TrimStart('0');
            return semZeros == "" ? "0" : semZeros;
        }

        // Verdadeiro quando a configuração (appSettings NumeroNotaPrefeitura, CNPJs separados por vírgula) diz
        // que esta empresa guarda o número da NFS-e exatamente como a prefeitura o escreve
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            string param = ConfigurationManager.AppSettings["NumeroNotaPrefeitura"] ?? "";
            foreach (string item in param.Split(','))
            {
                if (item.Trim() == cnpj)
                    return true;
            }
            return false;
        }
    }
}
