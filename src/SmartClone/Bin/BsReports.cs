using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SmartClone.Bin
{
    /// <summary>Layout reports of a loaded image: a JSON map (Load map reads it back) and a
    /// Part_&lt;image&gt;.txt in the "# n  0xOFFSET  0xLENGTH  // name" layout LayoutReport reads.</summary>
    public static class BsReports
    {
        public static Tuple<string, string> Write(EmmcImage img, string dir = null)
        {
            dir = dir ?? Path.GetDirectoryName(img.Path) ?? ".";
            string name = Path.GetFileName(img.Path);
            var list = new JsonArray();
            var txt = new StringBuilder();
            txt.Append("EDIO BIN STUDIO layout report\r\nImage: ").Append(name)
               .Append("\r\nDump size: ").Append(Bs.Human(img.FileSize)).Append("  HEX 0x").Append(Bs.Hex(img.FileSize))
               .Append("\r\nScheme: ").Append(img.Scheme).Append("\r\n\r\n");
            foreach (var p in img.Partitions)
            {
                list.Add(new JsonObject
                {
                    ["index"] = p.Index, ["name"] = p.Name, ["offset"] = p.Offset, ["size"] = p.Size,
                    ["type"] = p.PType, ["content"] = p.Content,
                });
                txt.Append("# ").Append(p.Index).Append("   0x").Append(p.Offset.ToString("X10"))
                   .Append("   0x").Append(p.Size.ToString("X10")).Append("   //  ").Append(p.Name).Append("\r\n");
            }
            var doc = new JsonObject
            {
                ["file"] = name, ["size"] = img.FileSize, ["scheme"] = img.Scheme, ["sector"] = img.Sector,
                ["notes"] = new JsonArray(img.Notes.Select(n => (JsonNode)n).ToArray()), ["partitions"] = list,
            };
            string json = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + "_layout.json");
            string part = Path.Combine(dir, "Part_" + name + ".txt");
            File.WriteAllText(json, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            File.WriteAllText(part, txt.ToString(), new UTF8Encoding(false));
            return Tuple.Create(json, part);
        }
    }
}
