using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Reflection;

using BelneVel.KRCModel.Persistence;
namespace BelneVel.KRCModel.Persistence
{
    public class PersistenceImpl : ModelElementImpl, IPersistence
    {
        #region Pulbic Member

        /// <summary>
        /// Konstructor
        /// </summary>
        /// <param name="Parent"></param>
        public PersistenceImpl(ModelElementImpl Parent)
            : base(Parent)
        {
        }

        /// <summary>
        /// serialize an object into a file.
        /// using XmlSerializer class
        /// </summary>
        /// <param name="sender">
        /// An object with a property "Name" of type string.
        /// The sender could be a ModelComponent.
        /// A string will be generated from this value and used as a part of the file name.</param>
        /// <param name="o">Object to serialize into the file</param>
        public void Serialize(object sender, object o)
        {
            checkArgumentNull(o);
            string name = GenerateFileName(sender, o.GetType());
            SerializeToFile(name, o);
        }

        /// <summary>
        /// deserialize an object from a file.
        /// using XmlSerializer class
        /// </summary>
        /// <param name="sender">
        /// An object with a property "Name" of type string.
        /// The sender could be a ModelComponent.
        /// A string will be generated from this value and used as a part of the file name.</param>
        /// <param name="DataType">Type of object to deserialize</param>
        /// <returns>Object from file or new nstance of "DataType"</returns>
        public object Deserialize(object sender, Type DataType)
        {
            object o = DeserializeFromFile(GenerateFileName(sender, DataType), DataType);
            if (o == null)
            {
                return DataType.Assembly.CreateInstance(DataType.FullName);
            }
            return o;
        }

        #endregion

        #region Private

        enum SenderErrorDBKey
        {
            MissingNameProperty,
            InvalidNameProperty,
            EmptyNameProperty,
            NullNameProperty
        }

        /// <summary>
        /// throws, if the argument is null
        /// </summary>
        /// <param name="argument"></param>
        private void checkArgumentNull(object argument)
        {
            if (argument == null)
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// serialize using XmlSerializer class
        /// </summary>
        /// <param name="name">name of the file</param>
        /// <param name="o">object for serialisation</param>
        private void SerializeToFile(string name, object o)
        {
            using (MemoryStream ms = new MemoryStream())
            using (TextWriter sw = new StreamWriter(ms))
            {
                try
                {
                    XmlSerializer xs = new XmlSerializer(o.GetType());
                    xs.Serialize(sw, o);
                    sw.Flush();
                    File.WriteAllBytes(name, ms.ToArray());
                }
                catch(Exception e)
                {
                    Trace.Fail(e.ToString());
                    throw;
                }
            }
        }

        /// <summary>
        /// reads the property "Name" of the sender
        /// </summary>
        /// <param name="sender">
        /// An object with a property "Name" of type string.
        /// The sender could be a ModelComponent.
        /// A string will be generated from this value and used as a part of the file name.
        /// </param>
        /// <returns>The value of property "Name"</returns>
        private string ReadNameProperty(object sender)
        {
            string senderParameterName = "sender";

            Type SenderType = sender.GetType();
            PropertyInfo prop = SenderType.GetProperty("Name", typeof(string));

            if (prop == null)
            {
                throw new ArgumentException(SenderErrorDBKey.MissingNameProperty.ToString(), senderParameterName);
            }
            if (!prop.CanRead)
            {
                throw new ArgumentException(SenderErrorDBKey.InvalidNameProperty.ToString(), senderParameterName);
            }

            string value = (string)prop.GetValue(sender, null);
            if (value == null)
            {
                throw new ArgumentException(SenderErrorDBKey.NullNameProperty.ToString(), senderParameterName);
            }
            value = value.Trim();
            if (value.Length == 0)
            {
                throw new ArgumentException(SenderErrorDBKey.EmptyNameProperty.ToString(), senderParameterName);
            }

            return value;
        }

        /// <summary>
        /// builds the name of the configuration file
        /// </summary>
        /// <param name="sender">
        /// An object with a property "Name" of type string.
        /// The sender could be a ModelComponent.
        /// A string will be generated from this value and used as a part of the file name.
        /// </param>
        /// <returns>code base of the sender's assembly + name of sender + name of the data type + ".cfg"</returns>
        private string GenerateFileName(object sender, Type DataType)
        {
            //file path from the sender element
            string assemblyPath = new Uri(sender.GetType().Assembly.CodeBase).LocalPath;
            string name = assemblyPath + "." + ReadNameProperty(sender) + "." + DataType.Name + ".cfg";

            return name;
        }

        /// <summary>
        /// deserialize from a file using Deserializer class
        /// </summary>
        /// <param name="name">name of the file</param>
        /// <param name="DataType">type of the serialized data</param>
        /// <returns>new object</returns>
        private object DeserializeFromFile(string name, Type DataType)
        {
            try
            {
                using (FileStream fs = new FileStream(name, FileMode.Open, FileAccess.Read))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Ignore;
                    settings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(fs, settings))
                    {
                        XmlSerializer xs = new XmlSerializer(DataType);
                        return xs.Deserialize(reader);
                    }
                }
            }
            catch (FileNotFoundException)//fail silently if the file is missing.
            {
                return null;
            }
            catch (Exception e)
            {
                Trace.Fail(e.ToString());
                return null;
            }
        }
        #endregion
    }//end class PersistenceImpl
}//end namespace BelneVel.KRCModel.Persistence
