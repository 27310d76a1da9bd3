/*
 * Holds one custom category: a name and its list of barcode strings.
 */
using System.Collections.Generic;

namespace BoneMenu
{
    public class CustomCategory { public string Name = ""; public readonly List<string> Barcodes = new List<string>(); }
}
