using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SyraRio
{
    /// <summary>
    /// Grava e lê objetos serializáveis em arquivo (ex.: conf.gat).
    /// </summary>
    public static class ObjectSerializaDeserializa
    {
        public static bool serializarObjetos(object objeto, string caminho)
        {
            try
            {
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
                    return new BinaryFormatter().Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                Utils.gravaLogs("deserializarObjetos() -> " + ex.Message);
                return null;
            }
        }
    }
}
