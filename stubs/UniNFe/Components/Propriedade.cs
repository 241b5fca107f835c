// Stand-in (stub) for UniNFe's NFe.Components.Propriedade: o sinal global de encerramento do aplicativo.
namespace NFe.Components
{
    /// <summary>Propriedades globais do aplicativo.</summary>
    public static class Propriedade
    {
        /// <summary>Quando verdadeiro, as threads de serviço terminam seus laços.</summary>
        public static volatile bool EncerrarApp;
    }
}
