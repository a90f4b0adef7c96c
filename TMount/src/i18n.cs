/*
 * Loads localized interface strings from XML files embedded in the assembly into in-memory
 * dictionaries and answers lookups by string id. The constructor first loads the English table,
 * then loads a second table only when the current UI culture's three-letter Windows code is in a
 * fixed list. Lookups try that local table before falling back to English.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Xml;

// i18n：内存缓存 o(1) 查表（FromId）。按系统界面语言加载本地语言；缺条目回退 enu。
internal class i18n
{
    private Dictionary<string, string> en_;
    private Dictionary<string, string> local_;

    public i18n(string ns)
    {
        // default load english (keyed by resource id)
        en_     = new Dictionary<string,string>();
        if (!loadxml(en_, ns+"Resources.enu.xml"))
        {
           // The constructor returns here, so without the English table no local table is loaded
           // either.
           en_ = null;
           return;
        }
        
        // get locale const string and local name
        string strSysLanguage = Thread.CurrentThread.CurrentUICulture.ThreeLetterWindowsLanguageName.ToLower();
        string[] sSysLanguages = new String[] {"chs","cht","fra","deu","rus","jpn","kor","hun","plk","trk",
        "ind","msl","esp","ita","ptb","nld","rom","sve","fin","ell","vit","tha","ara","far","cat","ukr"};

        for (int i = 0; i < sSysLanguages.Length; i++)
        {
            if (strSysLanguage == sSysLanguages[i])
            {
                local_ = new Dictionary<string, string>();
                if (!loadxml(local_, ns + "Resources." + strSysLanguage + ".xml"))
                {
                   local_ = null;
                }

                break;
            }
        }
    }

    public bool local { get { return (local_ != null); } }

    public string fromid(string id)
    {
       string str;
       
       if (local_ != null)
       {
          if (local_.TryGetValue(id, out str))
          {
             return str;
          }
       }
       
       // TryGetValue sets str to null when the id is missing, so an id found in neither table
       // yields null.
       en_.TryGetValue(id, out str);
       return str;
    }

    // 加载
    private bool loadxml(Dictionary<string,string> table, string filename)
    {
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.Load(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(filename));

        // The document root must be an element named i18n; the names of its child elements are not
        // checked, only their id and val attributes.
        XmlNode root = xmlDoc.SelectSingleNode("i18n");
        if (root == null)
           return false;
        XmlNodeList childitems = root.ChildNodes;
        if (childitems == null || childitems.Count == 0)
           return false;
            
        // 遍历XML文档中的每个节点
        for (int i = 0; i < childitems.Count; ++i)
        {
            // 把节点作为一个XML元素来读取
            XmlAttributeCollection objNamedNodeMap = childitems.Item(i).Attributes;
            // Comments, text and elements with fewer than two attributes are skipped; those with an
            // empty id or empty val are skipped too.
            if (objNamedNodeMap != null && objNamedNodeMap.Count >= 2)
            {
                XmlAttribute objItemID    = objNamedNodeMap["id"];
                if (objItemID  != null
                    && objItemID.Value.Length > 0)
                {
                    XmlAttribute objItemText  = objNamedNodeMap["val"];
                    if (objItemText != null && objItemText.Value.Length > 0)
                    {
                       
                       // Dictionary.Add throws on a repeated id, so each id may appear only once
                       // per file.
                       table.Add(objItemID.Value, objItemText.Value);
                    }
                }
            }
        }
        // The load counts as successful only if at least one entry was added.
        return (table.Count > 0);
    }
}
