/*
 * Reads, writes and deletes the text of elements in one XML file, each addressed as "parent/name"
 * below the document element. Every call loads the file afresh, or starts from an empty <root>
 * when the file is missing. It then finds or creates the path through makeXPath and saves the
 * whole document back, all under a per-instance lock. Since missing nodes are created, GetElement
 * and DeleteElement also write the file. Separate instances for the same file share no lock.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace ValleMex.Utils.Helpers
{
    /// <summary>
    /// XML Helper Class
    /// </summary>
    class XmlHelper
    {
        private string _xmlpath;
        /// <summary>
        /// This lock is per instance, so two helpers on one file can still interleave.
        /// </summary>
        private object _mutex = new object();

        /// <summary>
        /// XMLHelper
        /// </summary>
        /// <param name="xmlpath">XML path</param>
        public XmlHelper(String xmlpath)
        {
            _xmlpath = xmlpath;
        }


        /// <summary>
        /// Set Element value
        /// </summary>
        /// <param name="name">element</param>
        /// <param name="value">value</param>
        public void SetElement(string name, string parentName, string value)
        {
            lock (_mutex)
            {
                XmlDocument xDoc = GetDocument();

                // 查找<Element>
                XmlNode nodeFind = makeXPath(xDoc, parentName + "/" + name);

                // 修改<Element>的InnerText
                nodeFind.InnerText = value;

                SaveDocument(xDoc);
            }
        }

        /// <summary>
        /// Get Element value
        /// </summary>
        /// <param name="name">element</param>
        /// <returns>value</returns>
        public string GetElement(string name, string parentName)
        {
            string value = null;

            lock (_mutex)
            {
                XmlDocument xDoc = GetDocument();
                
                // 查找<Element>
                XmlNode nodeFind = makeXPath(xDoc, parentName + "/" + name);
                // A newly created element yields "", and the save below persists that empty
                // element.
                value = nodeFind.InnerText;

                SaveDocument(xDoc);
            
                return value;
            }
        }
        /// <summary>
        /// Delete Element
        /// </summary>
        /// <param name="name">element</param>
        public void DeleteElement(string name, string parentName)
        {
            lock (_mutex)
            {
                XmlDocument xDoc = GetDocument();

                // 查找<Element>
                XmlNode nodeFind = makeXPath(xDoc, parentName + "/" + name);

                // 删除节点
                nodeFind.ParentNode.RemoveChild(nodeFind);

                SaveDocument(xDoc);
            }
        }

        // 加载XmlDocument
        private XmlDocument GetDocument()
        {
            XmlDocument xDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched during Load.
            xDoc.XmlResolver = null;
            if (System.IO.File.Exists(_xmlpath))
            {
                // Load exceptions, such as those from malformed XML, reach the caller because
                // nothing here catches them.
                xDoc.Load(_xmlpath);
            }
            else
            {
                XmlElement root = xDoc.CreateElement("root");
                xDoc.AppendChild(root);
            }
            
            return xDoc;
        }

        // 保存XmlDocument
        private void SaveDocument(XmlDocument xmlDoc)
        {
            // Overwrites the file with the full in-memory document.
            xmlDoc.Save(_xmlpath);
        }

        private static XmlNode makeXPath(XmlDocument doc, string xpath)
        {
            return makeXPath(doc, doc.DocumentElement, xpath);
        }
        /// <summary>
        /// Walks one segment per call. Example: "settings/lang" under the root finds or creates
        /// &lt;settings&gt;, then &lt;lang&gt; within it. The final call gets "", which trims and
        /// splits to a single empty part and returns the last node.
        /// </summary>
        private static XmlNode makeXPath(XmlDocument doc, XmlNode parent, string xpath)
        {
            // grab the next node name in the xpath; or return parent if empty
            string trimmedXPath = xpath.Trim(new char[] { '/' });
            string[] parts = trimmedXPath.Split(new char[] { '/' });
            
            if (parts.Length == 0)
                return parent;
            
            string nextNodeInXPath = parts[0];
            if (string.IsNullOrEmpty(nextNodeInXPath))
                return parent;
            
            // get or create the node from the name
            XmlNode node = parent.SelectSingleNode(nextNodeInXPath);
            if (node == null)
            {
                doc.CreateElement(nextNodeInXPath);
                node = parent.AppendChild(doc.CreateElement(nextNodeInXPath));
            }
            
            // rejoin the remainder of the array as an xpath expression and recurse
            List<string> allParts = new List<string>(parts);
            allParts.RemoveAt(0);
            // Rejoins the remaining segments with '/' for the recursive call.
            string rest = string.Join("/", allParts.ToArray());
            
            return makeXPath(doc, node, rest);
        }
    }
}
