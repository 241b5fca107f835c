// Stand-in (stub) for UniNFe's NFe.Components.Propriedade: o sinal global de encerramento do aplicativo.
namespace NFe.Components
{
    /// <summary>Propriedades globais do aplicativo.</summary>
    public static class Propriedade
    {
        private static volatile bool encerrarApp;

        /// <summary>Quando verdadeiro, as threads de serviço devem terminar seus laços.</summary>
        public static bool EncerrarApp
        {
            get { return encerrarApp; }
            set { encerrarApp = value; }
        }
    }
}
