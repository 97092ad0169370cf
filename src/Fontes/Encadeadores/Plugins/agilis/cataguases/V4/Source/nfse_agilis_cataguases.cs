// Leiaute ABRASF 2.02 da Agilis (Cataguases-MG): classes do XmlSerializer no estilo do xsd.exe (/classes /fields),
// só com os tipos e membros que o plugin usa. Ordem e tipos dos elementos como em nfse_v2_02.xsd.
using System;
using System.Xml.Serialization;

namespace nfse_agilis_cataguases
{
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public partial class tcLoteRps
    {
        /// <summary>
        /// The number is kept as a string, so leading zeros survive as written.
        /// </summary>
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// This is a plain int with no Specified flag, so it is always written, as 0 if unset; the
        /// serializer never counts ListaRps.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Each array entry is written as an &lt;Rps&gt; child inside a &lt;ListaRps&gt; wrapper
        /// element.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
        /// <summary>
        /// Written as an XML attribute of LoteRps, not as a child element.
        /// </summary>
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string versao;
    }

    public partial class tcCpfCnpj
    {
        /// <summary>
        /// ItemElementName decides whether Item is written as &lt;Cnpj&gt; or &lt;Cpf&gt;; left
        /// unset, it is Cnpj, the enum's zero value. On reading, it is set from the element found.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// Member names must match the element names in Item's XmlElement attributes exactly, because
    /// the serializer maps between them by name.
    /// </summary>
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public partial class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public partial class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        /// <summary>
        /// DataType "date" writes only yyyy-MM-dd, so any time part is dropped.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        /// <summary>
        /// This is written only when RegimeEspecialTributacaoSpecified is true, and on reading the
        /// serializer sets that flag when the element is present.
        /// </summary>
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        /// <summary>
        /// These two have no Specified flag, so they are always written, as 0 when unset.
        /// </summary>
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    public partial class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// This is a date here, while tcInfNfse.DataEmissao is a full dateTime.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// A null reference is omitted from the output.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
        [XmlAttribute]
        public string Id;
    }

    public partial class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public partial class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        /// <summary>
        /// This is written only when CodigoCnaeSpecified is true; CodigoMunicipio below has no flag
        /// and is always written.
        /// </summary>
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        /// <summary>
        /// This is written only when MunicipioIncidenciaSpecified is true.
        /// </summary>
        public int MunicipioIncidencia;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    public partial class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos is the only value in this class without a Specified flag, so it always
        /// appears; each other value is skipped unless its flag is true, even if it is nonzero.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        /// <summary>
        /// Decimals are written in invariant culture with a dot, e.g. 2.5m as "2.5".
        /// </summary>
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    public partial class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public partial class tcDadosTomador
    {
        /// <summary>
        /// Each reference-type member left null is omitted from the XML.
        /// </summary>
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public partial class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public partial class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// Set this to true or CodigoMunicipio is not written; on reading, it becomes true when the
        /// element is present.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public string CodigoPais;
        public string Cep;
    }

    public partial class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public partial class tcDadosIntermediario
    {
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName are parallel arrays: the element name of Items[i] is
        /// ItemsElementName[i]. Readers must walk both arrays together and cast each item by its
        /// name: DateTime for DataRecebimento, string for NumeroLote and Protocolo,
        /// ListaMensagemRetorno for errors.
        /// </summary>
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    /// <summary>
    /// Member names must equal the element names listed on Items.
    /// </summary>
    public enum ItemsChoiceType3
    {
        DataRecebimento,
        ListaMensagemRetorno,
        NumeroLote,
        Protocolo,
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ListaMensagemRetorno
    {
        /// <summary>
        /// There is no wrapper element: each &lt;MensagemRetorno&gt; is a direct child.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public partial class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    public partial class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Always read as a number; a missing element leaves 0.
        /// </summary>
        public sbyte Situacao;
        /// <summary>
        /// Item holds whichever single one of the three elements appears, so callers must test its
        /// runtime type.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    public partial class ConsultarLoteRpsRespostaListaNfse
    {
        /// <summary>
        /// The CompNfse entries repeat directly under ListaNfse, with no extra wrapper.
        /// </summary>
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    public partial class tcCompNfse
    {
        public tcNfse Nfse;
    }

    public partial class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    public partial class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// Without a DataType, this is read and written as a full dateTime including the time.
        /// </summary>
        public DateTime DataEmissao;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        /// <summary>
        /// ValorCredito is written only when this flag is true, and reading sets the flag when the
        /// element exists.
        /// </summary>
        [XmlIgnore]
        public bool ValorCreditoSpecified;
        public tcDadosPrestador PrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
        [XmlAttribute]
        public string Id;
    }

    public partial class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        /// <summary>
        /// This is the only value in tcValoresNfse without a Specified flag.
        /// </summary>
        public decimal ValorLiquidoNfse;
    }

    public partial class tcDadosPrestador
    {
        public tcEndereco Endereco;
    }

    public partial class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// The reply carries either one CompNfse or an error list, so Item must be type-tested.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        /// <summary>
        /// The page is kept as a string and is written only when it is not null.
        /// </summary>
        public string Pagina;
    }

    public partial class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarNfseFaixaResposta
    {
        /// <summary>
        /// As in the other responses, Item is either the error list or ListaNfse, distinguished
        /// only by runtime type.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        public object Item;
    }

    public partial class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public partial class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public partial class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
        /// <summary>
        /// CodigoCancelamento is written only when this flag is true.
        /// </summary>
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
        [XmlAttribute]
        public string Id;
    }

    public partial class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// This is a plain int, so it is always written, as 0 if unset.
        /// </summary>
        public int CodigoMunicipio;
    }

    // Só o conversor ConverteCancelarNfseResposta, que o plugin não chama, usa as três classes abaixo
    public partial class CancelarNfseResposta
    {
        /// <summary>
        /// Unlike the other responses, Item declares no XmlElement choices and the class has no
        /// XmlRoot.
        /// </summary>
        public object Item;
    }

    public partial class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    public partial class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        /// <summary>
        /// A full dateTime, with no DataType restriction.
        /// </summary>
        public DateTime DataHora;
    }
}
