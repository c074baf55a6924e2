/*
 * Reads and writes objects as XML files through XmlSerializer, with the format picked by a
 * FileTypes value. The static Load checks the path, dispatches on the requested type and turns any
 * loader failure into a null result. The instance Save dispatches on the FileType property and
 * serializes the current instance itself under the given type, so the object saved is always the
 * one Save is called on.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Extension.XMLSerialiser
{
    public class XMLSerialiser
    {

        private FileTypes fileType;

        /// <summary>
        /// XmlIgnore keeps the format selector out of the written XML, since Save serializes this
        /// very instance.
        /// </summary>
        [XmlIgnore]
        public FileTypes FileType
        {
            get { return fileType; }
            set { fileType = value; }
        }

        /// <summary>
        /// Returns the deserialized object or null; a null name or a missing file throws before the
        /// try, while exceptions from the loaders are caught and end as null, as does a type
        /// matching neither case.
        /// </summary>
        public static object Load(string fileName, Type dataType, FileTypes fType)
        {
            if (fileName == null)
                throw new Exception("no fileName specified");

            if (System.IO.File.Exists(fileName) == false)
                throw new Exception("file does not exist: " + fileName);

            try
            {
                switch (fType)  //based on load type use, determine function
                {
                    case FileTypes.XML:
                        return LoadXML(fileName, dataType);
                    case FileTypes.BINARY:
                        return LoadBinary(fileName, dataType);
                }
            }
            catch (Exception)
            { 
            }

            return null;
        }

        private static object LoadXML(string fileName, Type dataType)
        {
            XmlSerializer serializer = new XmlSerializer(dataType);
            using (XmlTextReader textReader = new XmlTextReader(fileName))
            {
                // A null resolver stops the reader from fetching external resources that the
                // document refers to.
                textReader.XmlResolver = null;
                XmlReader rxml = XmlReader.Create(textReader, new XmlReaderSettings());
                object o = serializer.Deserialize(rxml);
                rxml.Close();

                return o;
            }
        }

        private static object LoadBinary(string fileName, Type dataType)
        {
            return null;
        }

        /// <summary>
        /// Errors while writing reach the caller.
        /// </summary>
        public void Save(string fileName, Type dataType)
        {
            if (fileName == null)
                throw new Exception("fileName not set");


            // A FileType matching neither case writes nothing and raises no error.
            switch (FileType)  //based on load type use, determine function
            {
                case FileTypes.XML:
                    SaveXML(fileName, dataType);
                    break;

                case FileTypes.BINARY:
                    SaveBinary(fileName, dataType);
                    break;
            }
        }

        private void SaveXML(string fileName, Type dataType)
        {
            XmlSerializer serializer = new XmlSerializer(dataType);
            // The false argument overwrites any existing file rather than appending to it.
            using (System.IO.TextWriter writer = new System.IO.StreamWriter(fileName, false))
            {
                // Writes this instance, not a separate data object, so dataType has to describe
                // this object's type or XmlSerializer throws.
                serializer.Serialize(writer, this);
                writer.Close();
            }
        }

        private void SaveBinary(string fileName, Type dataType)
        {
        }

    }

}
