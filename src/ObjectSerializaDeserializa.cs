/*
 * Writes any object to a file with BinaryFormatter and reads a file back through a binder that
 * accepts only the OpcoesLocais type. Both methods catch every exception, log its message with the
 * method name, and report failure as false or null instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace SyraRio
{
    /// <summary>
    /// Grava objetos serializáveis em arquivo (ex.: conf.gat) e lê de volta as OpcoesLocais.
    /// </summary>
    public static class ObjectSerializaDeserializa
    {
        public static bool serializarObjetos(object objeto, string caminho)
        {
            try
            {
                // FileMode.Create replaces any file already at the path.
                using (FileStream fs = new FileStream(caminho, FileMode.Create))
                {
                    new BinaryFormatter().Serialize(fs, objeto);
                }
                return true;
            }
            catch (Exception ex)
            {
                Utils.gravaLogs("serializarObjetos() -> " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns object, so callers cast; null means the file is missing, unreadable or holds a
        /// rejected type, and only a missing file goes unlogged.
        /// </summary>
        public static object deserializarObjetos(string caminho)
        {
            if (!File.Exists(caminho))
            {
                return null;
            }

            try
            {
                using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Read))
                {
                    BinaryFormatter formatador = new BinaryFormatter();
                    // The binder is asked for each type in the stream; any rejection throws and
                    // ends in the logged null below.
                    formatador.Binder = new SomenteOpcoesLocais();
                    return formatador.Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                Utils.gravaLogs("deserializarObjetos() -> " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Aceita na leitura somente o tipo gravado nos arquivos de conexão (OpcoesLocais).
        /// </summary>
        private class SomenteOpcoesLocais : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the full type name is compared; assemblyName is ignored.
                if (typeName.Equals(typeof(OpcoesLocais).FullName))
                {
                    return typeof(OpcoesLocais);
                }
                throw new SerializationException("Tipo não permitido em arquivo de conexão: " + typeName);
            }
        }
    }
}
