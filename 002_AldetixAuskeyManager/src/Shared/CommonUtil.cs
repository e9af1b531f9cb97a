/*
 * Shared helpers for tracing, type loading and XML access. MethodName walks the current stack to
 * build a readable label of the calling method with its parameters, which TracerM writes on entry.
 * GetClassObject resolves a type from a "class, assembly" string with defaults. The XML helpers
 * read or write the first node that carries a value under an XPath match, throwing
 * MissingFieldException where a required node or value is absent.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace Aldetix.AuskeyManager.Shared
{
    internal static class CommonUtil
    {
        /// <summary>
        /// Returns a trace label for the nearest stack frame whose declaring type name contains
        /// "au.gov.aldetix" and is neither CommonUtil nor a Tracer. If no frame matches, the last
        /// frame examined is used.
        /// </summary>
        public static string MethodName()
        {
            var st = new StackTrace();
            StackFrame[] sf = st.GetFrames();
            MethodBase mb = null;
            string methodName = "Unknown method";
            if (sf != null)
            {
                foreach (var f in sf)
                {
                    mb = f.GetMethod();
                    // Methods whose name starts with '<' are never chosen, though mb still holds
                    // one if the loop runs out on it.
                    if (!mb.Name.StartsWith("<", StringComparison.Ordinal))
                    {
                        string classname = mb.DeclaringType != null ? mb.DeclaringType.FullName : "";
                        if (classname.Contains("au.gov.aldetix") && !classname.Contains("CommonUtil") && !classname.Contains("Tracer"))
                        {
                            break;
                        }
                    }
                }
            }

            string parms = string.Empty;

            if (mb != null)
            {
                var mi = mb as MethodInfo;
                if (mi != null)
                {
                    string classname = mb.DeclaringType != null ? mb.DeclaringType.FullName : "";
                    // MethodInfo.ToString gives "ReturnType Name(Params)", so spl[0] is the return
                    // type. "Void Run(Int32)" in class X.Y becomes "Void X.Y.Run()", with the
                    // parameters filled in below.
                    methodName = mi.ToString();
                    var spl = methodName.Split(' ');
                    methodName = spl[0] + " " + classname + "." + mb.Name + "()";
                }
                else
                {
                    var ci = mb as ConstructorInfo;
                    if (ci != null)
                    {
                        methodName = ci.DeclaringType + "()";
                    }
                }

                var pInfo = mb.GetParameters();
                // Each ParameterInfo prints as "Type name". Joined with ", " and with the trailing
                // separator cut, two parameters give "Int32 id, String key".
                parms = pInfo.Aggregate(parms, (current, p) => current + p + ", ");
                if (pInfo.Length > 0)
                {
                    parms = parms.Substring(0, parms.Length - 2);
                }
            }

            // The empty parentheses are replaced with the real parameter list; "Unknown method"
            // has none and is left unchanged.
            methodName = Regex.Replace(methodName, @"\(.*?\)", "(" + parms + ")");
            methodName = Regex.Replace(methodName, @"au\.gov\.aldetix\.auth\.", "");
            return Regex.Replace(methodName, @"Aldetix\.AuskeyManager\.", "");
        }

        public static Type GetClassObject(string typename, string defaultClassname, string defaultAssemblyname)
        {
            if (string.IsNullOrEmpty(typename))
            {
                typename = defaultClassname;
            }
            // typename is "Class, Assembly", and only the first two comma-separated parts are
            // read. The class part is not trimmed, and an empty part falls back to its default.
            // Assembly.Load throws if the assembly cannot be found, while an unknown class gives
            // null from GetType.
            var tn = typename.Split(',');
            var classname = tn[0];
            if (string.IsNullOrEmpty(classname))
            {
                classname = defaultClassname;
            }
            string extname = tn.Length > 1 ? tn[1].Trim() : string.Empty;
            if (string.IsNullOrEmpty(extname))
            {
                extname = defaultAssemblyname;
            }
            Assembly extasm = Assembly.Load(extname);
            return extasm == null ? null : extasm.GetType(classname);
        }

        /// <summary>
        /// Follows FirstChild from the given node until it reaches one with a non-null Value, such
        /// as a text or attribute node. For &lt;a&gt;&lt;b&gt;x&lt;/b&gt;&lt;/a&gt; it returns the
        /// text node "x"; an element with no text child gives null.
        /// </summary>
        private static XmlNode GetXmlNode(XmlNode node)
        {
            if (node == null)
            {
                return null;
            }
            return node.Value == null ? GetXmlNode(node.FirstChild) : node;
        }

        private static string GetXmlValue(XmlNode node)
        {
            node = GetXmlNode(node);
            return node == null ? null : node.Value;
        }

        public static string GetXmlValue(XmlDocument doc, XmlNamespaceManager ns, XmlNode pnode, string xpath)
        {
            // With pnode null the XPath runs from the document root, otherwise relative to pnode.
            XmlNode node = pnode == null ? doc.SelectSingleNode(xpath, ns) : pnode.SelectSingleNode(xpath, ns);
            if (node == null)
            {
                throw new MissingFieldException("Cannot find " + xpath);
            }

            string response = GetXmlValue(node);

            if (response == null)
            {
                throw new MissingFieldException("Cannot find value of " + xpath);
            }

            return response;
        }

        public static string GetXmlValue(XmlDocument doc, XmlNamespaceManager ns, XmlNode pnode, string xpath, string defvalue)
        {
            XmlNode node = pnode == null ? doc.SelectSingleNode(xpath, ns) : pnode.SelectSingleNode(xpath, ns);
            // A missing node and a missing value both yield defvalue instead of throwing.
            return node == null ? defvalue : GetXmlValue(node) ?? defvalue;
        }

        public static void SetXmlValue(XmlDocument doc, XmlNamespaceManager ns, XmlNode pnode, string xpath, string value)
        {
            XmlNode node = pnode == null ? doc.SelectSingleNode(xpath, ns) : pnode.SelectSingleNode(xpath, ns);
            // The value goes into the first descendant that carries a value, so an element with no
            // text child throws rather than gaining one.
            node = GetXmlNode(node);
            if (node == null)
            {
                throw new MissingFieldException("Cannot find " + xpath);
            }
            node.Value = value;
        }
    }
}
