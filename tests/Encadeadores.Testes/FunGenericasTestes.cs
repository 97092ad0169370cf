/*
 * retornaNumeroNfse strips the leading zeros from the 15-digit number, keeps "0" when every digit
 * is zero, and returns null for null.
 */
using Funcoes;
using Xunit;

namespace Encadeadores.Testes
{
    public class FunGenericasTestes
    {
        [Fact]
        public void NumeroNfseSemOsZerosDaPrefeitura()
        {
            Assert.Equal("42", FunGenericas.retornaNumeroNfse("000000000000042"));
            Assert.Equal("0", FunGenericas.retornaNumeroNfse("000000000000000"));
            Assert.Null(FunGenericas.retornaNumeroNfse(null));
        }
    }
}
