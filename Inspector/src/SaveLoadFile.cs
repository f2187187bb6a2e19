using System;
using System.Xml;
using System.Linq;
using Logika.Meters;

namespace Inspector
{
    /// <summary>
    /// One tag with the value, oper flag and unit written to or read from the file.
    /// </summary>
    class TagData
    {
        public Tag tag { get; set; }
        public string value { get; set; }
        public bool oper { get; set; }
        public string eu { get; set; }

    }

    class SimpleTagData
    {
        public string name { get; set; }
        public int ordinal { get; set; }
        public int channel { get; set; }
        public string value { get; set; }
        public bool oper { get; set; }
        public string eu { get; set; }
    }

    class SaveLoadFile
    {
        /// <summary>
        /// Получение дескриптора счётчика из файла
        /// </summary>
        /// <param name="name">Имя файла</param>
        /// <returns>Дескриптор счётчика</returns>
        public static Meter GetMeterFromFile(string name)
        {
            try
            {
                var doc = new XmlDocument();
                // No resolver, so no external resources are fetched while loading.
                doc.XmlResolver = null;
                doc.Load(name);
                string meterType = doc.DocumentElement.GetAttribute("TargetDevice");
                return Meter.FromTypeString(meterType);
            }
            catch
            {
                // Any failure, including an unknown TargetDevice, becomes this generic error, and
                // the cause is lost.
                throw new Exception("Ошибка при обработке файла!");
            }
        }

        /// <summary>
        /// Получение Id и серийного номера из файла
        /// </summary>
        /// <param name="name">Имя файла</param>
        /// <returns>Кортеж с Id и серийным номером</returns>
        public static (string Id, string SerialNumber) GetIdAndSerialFromFile(string name)
        {
            string Id = null;
            string SerialNumber = null;
            XmlDocument doc = null;
            try
            {
                doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(name);
            }
            catch
            {
                throw new Exception("Ошибка при обработке файла!");
            }
            try
            {
                string IdCheck = doc.DocumentElement.GetAttribute("Id");
                // A missing attribute yields an empty string.
                Id = IdCheck == null ? "" : IdCheck;
            }
            catch
            {
                throw new Exception("Ошибка при обработке файла!");
            }
            string serialNumberCheck = doc.DocumentElement.GetAttribute("SerialNumber");
            SerialNumber = serialNumberCheck == null ? "" : serialNumberCheck;

            return (Id, SerialNumber);

        }
        /// <summary>
        /// Создание элемента файла
        /// </summary>
        /// <param name="doc">Документ XmlDocumnet</param>
        /// <param name="tag">Тэг счётчика</param>
        /// <param name="value">Значение для записи в тэг</param>
        /// <returns>Созданный XmlElement</returns>
        static XmlElement CreateFileElement(XmlDocument doc, Tag tag, string value, bool oper, string eu, bool hasUniqueOrdinal, bool isX4)
        {
            XmlElement element = doc.CreateElement("Tag");
            // Ordinal is written when it identifies the tag uniquely, or always for Logika4.
            if (hasUniqueOrdinal | isX4)
            {
                element.SetAttribute("Ordinal", tag.Ordinal.ToString());
            }
            if (tag.def is DataTagDef6)
            {
                if ((tag.def as DataTagDef6).Index.HasValue)
                {
                    element.SetAttribute("Index", (tag.def as DataTagDef6).Index.ToString());
                }
            }
            element.SetAttribute("Name", tag.Name);
            element.SetAttribute("Id", tag.Address);
            element.SetAttribute("Value", value);
            // Oper is written only for Logika4 and only when true. ReadXmlDoc reads its absence as
            // false.
            if (isX4)
            {
                if (oper)
                {
                    element.SetAttribute("Oper", oper.ToString());
                }
            }
            element.SetAttribute("Eu", eu ?? "");

            return element;
        }

        static XmlElement SimpleCreateFileElement(XmlDocument doc, string name, string ordinal, string channel,
            string value, bool oper, string eu, bool hasUniqueOrdinal, bool isX4)
        {
            XmlElement element = doc.CreateElement("Tag");
            if (hasUniqueOrdinal | isX4)
            {
                element.SetAttribute("Ordinal", ordinal);
            }
            element.SetAttribute("Name", name);
            // These simple tags use the name as Id.
            element.SetAttribute("Id", name);
            element.SetAttribute("Value", value);
            if (isX4)
            {
                if (oper)
                {
                    element.SetAttribute("Oper", oper.ToString());
                }
            }
            element.SetAttribute("Eu", eu ?? "");
            return element;
        }
        /// <summary>
        /// Сохранение счётчика в документ Xml (аналогично WindowsInspector)
        /// </summary>
        public static string SaveXmlDoc(Meter m, Tag[] tags, string[] values, bool[] opers, string[] eus, 
            string name, string description, string serialNumber, string Id)
        {
            // Deferred query, evaluated only when a grouped ordinal needs its container.
            var containers = from tag in tags
                            where tag is DataTag6Container
                            select tag;
            // All four arrays must have the same length, otherwise nothing is saved and null is
            // returned.
            if (((tags.Length != values.Length) || (tags.Length != opers.Length) || (tags.Length != eus.Length)))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            XmlElement parent = doc.CreateElement("TagList");
            parent.SetAttribute("TargetDevice", m.GetType().Name);
            parent.SetAttribute("Id", Id ?? "");
            parent.SetAttribute("SerialNumber", serialNumber ?? "");
            TagData[] arrayValues = tags.Select((_, i) => new TagData { tag = tags[i], value = values[i], oper = opers[i], eu = eus[i] }).ToArray();
            // Tags are grouped by channel name. The first tag of a group supplies the channel
            // attributes.
            var groups = arrayValues.GroupBy(x => (x.tag.Channel.Name));
            foreach (var channelGroup in groups)
            {
                XmlElement channelElem = doc.CreateElement("Channel");
                Channel ch = channelGroup.First().tag.Channel;
                channelElem.SetAttribute("No", ch.No.ToString());
                channelElem.SetAttribute("Name", ch.Name);
                channelElem.SetAttribute("Kind", ch.Kind.ToString());
                channelElem.SetAttribute("Prefix", ch.Prefix);
                channelElem.SetAttribute("Description", ch.Description);
                // A single tag per ordinal becomes a plain Tag. Several become a TagGroup named
                // after the DataTag6Container with that ordinal, which First requires to be
                // present.
                var tagsByOrdinal = channelGroup.GroupBy(x => x.tag.Ordinal);
                foreach (var dataTagGroup in tagsByOrdinal)
                {
                    if (dataTagGroup.Count() == 1)
                    {                        
                        TagData cd = dataTagGroup.First();
                        channelElem.AppendChild(CreateFileElement(doc, cd.tag, cd.value, cd.oper, cd.eu, true, m is Logika4));
                    }
                    else
                    {
                        Tag commonTag = containers.First(x => x.Ordinal == dataTagGroup.Key);
                        XmlElement dataElem = doc.CreateElement("TagGroup");
                        dataElem.SetAttribute("Ordinal", dataTagGroup.Key.ToString());
                        dataElem.SetAttribute("Name", commonTag.def.Name);
                        foreach (TagData dataTag in dataTagGroup.Where(x => !(x.tag is DataTag6Container)))
                        {
                            // Group members omit Ordinal (unless Logika4) and are told apart by
                            // Index.
                            dataElem.AppendChild(CreateFileElement(doc, dataTag.tag, dataTag.value, dataTag.oper, dataTag.eu, false, m is Logika4));
                        }
                        channelElem.AppendChild(dataElem);
                    }
                }
                parent.AppendChild(channelElem);
            }

            doc.AppendChild(parent);
            return doc.OuterXml;
        }

        /// <summary>
        /// Сохранение счётчика в документ Xml (аналогично WindowsInspector)
        /// </summary>
        public static XmlDocument SimpleSaveXmlDoc(Meter m, string[] names, int[] ordinals, int[] channels, string[] values,
            string serialNumber, string Id)
        {
            // Only names and values are compared. ordinals and channels must be at least as long.
            if (names.Length != values.Length)
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            XmlElement parent = doc.CreateElement("TagList");
            parent.SetAttribute("TargetDevice", m.GetType().Name);
            parent.SetAttribute("Id", Id ?? "");
            parent.SetAttribute("SerialNumber", serialNumber ?? "");
            SimpleTagData[] arrayValues = names.Select((_, i) =>
                             new SimpleTagData
                             {
                                 name = names[i],
                                 value = values[i],
                                 oper = false,
                                 eu = "",
                                 ordinal = ordinals[i],
                                 channel = channels[i]
                             }).ToArray();

            XmlElement channelElem = doc.CreateElement("Channel");
            channelElem.SetAttribute("No", "0");
            channelElem.SetAttribute("Name", "ОБЩ");
            channelElem.SetAttribute("Kind", "Common");
            channelElem.SetAttribute("Prefix", "ОБЩ");
            channelElem.SetAttribute("Description", "общий канал");

            foreach (SimpleTagData cd in arrayValues)
            {
                channelElem.AppendChild(SimpleCreateFileElement(doc, cd.name, cd.ordinal.ToString(), cd.channel.ToString(),
                    cd.value, cd.oper, cd.eu, true, m is Logika4));
            }
            
            parent.AppendChild(channelElem);
            doc.AppendChild(parent);
            return doc;
        }

        /// <summary>
        /// Чтение XmlDocument
        /// </summary>
        /// <param name="tags">Массив тэгов</param>
        /// <param name="name">Имя файла</param>
        /// <returns>Кортеж с массивами значений, opers и единиц измерений тэгов</returns>
        public static (string[] values, bool[] opers, string[] eus) ReadXmlDoc(Tag[] tags, string name)
        {
            // Fails early with the generic file error if the file or its device type can't be
            // read.
            var tempMeter = GetMeterFromFile(name);
            // Tags not found in the file keep "" and false.
            string[] values = new string[tags.Length].Select(x => "").ToArray();
            bool[] opers = new bool[tags.Length].Select(x => false).ToArray();
            string[] eus = new string[tags.Length].Select(x => "").ToArray();
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(name);
            // GetElementsByTagName searches all descendants, not just direct children.
            foreach (XmlElement chElem in doc.DocumentElement.GetElementsByTagName("Channel"))
            {
                // SelectNodes("Tag") takes direct children only, so tags inside a TagGroup are
                // handled by the loop below.
                foreach (XmlElement tagElem in chElem.SelectNodes("Tag"))
                {
                    int ch = int.Parse(chElem.GetAttribute("No"));
                    string pref = chElem.GetAttribute("Prefix");
                    int ord = int.Parse(tagElem.GetAttribute("Ordinal"));
                    // Tags are matched by channel number, prefix and ordinal. First throws when
                    // nothing matches, aborting the whole read.
                    int index = Array.IndexOf(tags, tags.First(x => x.Channel.No == ch
                                && (x.Ordinal == ord) && (x.Channel.Prefix == pref)));
                    values[index] = tagElem.GetAttribute("Value");
                    try
                    {
                        eus[index] = tagElem.GetAttribute("Eu") == null ? "" : tagElem.GetAttribute("Eu");
                    }
                    catch (NullReferenceException)
                    {
                        eus[index] = "";
                    }
                    catch
                    {
                        eus[index] = "";
                    }
                    // Oper is read only when the first tag is a TagDef4. A missing attribute gives
                    // "", so bool.Parse throws and the catch sets false.
                    if (tags.First().def is TagDef4)
                    {
                        try
                        {
                            opers[index] = tagElem.GetAttribute("Oper") == null ? false : bool.Parse(tagElem.GetAttribute("Oper"));
                        }
                        catch (NullReferenceException)
                        {
                            opers[index] = false;
                        }
                        catch
                        {
                            opers[index] = false;
                        }
                    }

                }
                foreach (XmlElement groupElem in chElem.GetElementsByTagName("TagGroup"))
                {
                    int ch = int.Parse(chElem.GetAttribute("No"));
                    string pref = chElem.GetAttribute("Prefix");
                    int ord = int.Parse(groupElem.GetAttribute("Ordinal"));
                    foreach (XmlElement tagElem in groupElem.GetElementsByTagName("Tag"))
                    {
                        // Index is required inside a TagGroup. int.Parse throws when it is
                        // missing.
                        int ind = int.Parse(tagElem.GetAttribute("Index"));
                        // Grouped tags additionally match on their DataTagDef6 Index.
                        int index = Array.IndexOf(tags, tags.First(x => x.Channel.No == ch && (x.Ordinal == ord) && (x.Channel.Prefix == pref)
                            && ((x.def as DataTagDef6).Index == ind)));
                        values[index] = tagElem.GetAttribute("Value");
                        try
                        {
                            eus[index] = tagElem.GetAttribute("Eu") == null ? "" : tagElem.GetAttribute("Eu");
                        }
                        catch (NullReferenceException)
                        {
                            eus[index] = "";
                        }
                        catch
                        {
                            eus[index] = "";
                        }
                        if (tags.First().def is TagDef4)
                        {
                            try
                            {
                                opers[index] = tagElem.GetAttribute("Oper") == null ? false : bool.Parse(tagElem.GetAttribute("Oper"));
                            }
                            catch (NullReferenceException)
                            {
                                opers[index] = false;
                            }
                            catch
                            {
                                opers[index] = false;
                            }
                        }
                    }
                }
            }
            // Null values become "".
            values = values.Select(x => (!string.IsNullOrEmpty(x)) ? x : "").ToArray();
            return (values, opers, eus);
        }
    }
}
