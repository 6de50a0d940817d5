/*
 * Plain data shapes that receipt JSON is deserialized into: a list of PrintItem objects, each
 * optionally carrying Padding and Margin values used for layout.
 */
using System;

namespace Printer.DTO
{
    public class PrintItem
    {
        public string key { get; set; }
        public string text { get; set; }
        public int fontSize { get; set; }
        public string fontFamily { get; set; }
        public Padding padding { get; set; }
        /// <summary>
        /// May be null; when set, left shifts the text box right, and top and bottom add vertical
        /// space around the item.
        /// </summary>
        public Margin margin { get; set; }
        /// <summary>
        /// Only the exact lowercase values center, left and right select an alignment; anything
        /// else, including null, falls back to a plain NoClip format.
        /// </summary>
        public string horizontalAlignment { get; set; }
        public string vertivalAlignment { get; set; }
        public bool textWrap { get; set; }
        public string fontWeight { get; set; }
        /// <summary>
        /// Compared in upper case against BOLD and ITALIC; any other value, including null, gives a
        /// regular font.
        /// </summary>
        public string fontStyle { get; set; }
        public bool barcode { get; set; }
        public bool borderBox { get; set; }
        /// <summary>
        /// Items with this set are skipped by Receipt and never reach TextHelper.
        /// </summary>
        public bool image { get; set; }
        public String imageBytes { get; set; }
    }

    public class Padding
    {
        public int top { get; set; }
        public int bottom { get; set; }
        public int left { get; set; }
        public int right { get; set; }
    }

    public class Margin
    {
        public int top { get; set; }
        public int bottom { get; set; }
        public int left { get; set; }
        public int right { get; set; }
    }
}
