/*
 * Draws one PrintItem's text onto a print page and reports the y position where the next item
 * should start. The caller creates one instance per item with the running y, calls PrintItem once,
 * and feeds the returned value into the next instance. The text box starts at the left margin,
 * spans the paper width converted from millimetres, and is as tall as the text measured when
 * wrapped to that width.
 */
using Printer.DTO;
using System.Drawing;
using System.Drawing.Printing;

namespace Printer.HelperClasses
{
    public class TextHelper
    {
        private PrintItem _item;
        private int _y;
        private PrintPageEventArgs _ev;
        private Graphics _g;
        private int _paperWidth = 72; //milimeters by default 

        /// <summary>
        /// lastY is the top of the free space below the previous item; paperWidth is in
        /// millimetres.
        /// </summary>
        public TextHelper(PrintItem item, int paperWidth, int lastY, PrintPageEventArgs ev)
        {
            _item = item;
            _paperWidth = paperWidth;
            _y = lastY;
            _ev = ev;
            _g = ev.Graphics;
        }

        /// <summary>
        /// Layout is measured before drawing, so the rectangle height equals the wrapped text
        /// height, and any border is drawn on that same rectangle.
        /// </summary>
        public int PrintItem()
        {
            Font _font = GetFont();
            Rectangle _section = GetPosition();
            SolidBrush _brush = GetBrush();
            StringFormat _format = GetFormat();            

            // Without a recognized alignment the text is still drawn, using the default near
            // (left) alignment.
            if (_format == null)
            {
                _g.DrawString(_item.text, _font, _brush, _section, new StringFormat(StringFormatFlags.NoClip));
            }
            else
            {
                _g.DrawString(_item.text, _font, _brush, _section, _format);
            }

            if(_item.borderBox)
            {
                _g.DrawRectangle(Pens.Black, _section);
            }

            SetLastY();

            return _y;
        }

        Font GetFont()
        {
            Font _ret = null;

            switch ((_item.fontStyle ?? string.Empty).ToUpper())
            {
                case "BOLD":
                    // The integer size becomes the font's em size, in points by default.
                    _ret = new Font(_item.fontFamily, float.Parse(_item.fontSize.ToString()), FontStyle.Bold);
                    break;
                case "ITALIC":
                    _ret = new Font(_item.fontFamily, float.Parse(_item.fontSize.ToString()), FontStyle.Italic);
                    break;
                default:
                    _ret = new Font(_item.fontFamily, float.Parse(_item.fontSize.ToString()), FontStyle.Regular);
                    break;
            }

            return _ret;
        }

        SolidBrush GetBrush()
        {
            return new SolidBrush(Color.Black);
        }

        SizeF GetStringSize()
        {
            // Builds a fresh font and format on each call and wraps at GetWidth, so the height
            // matches the box DrawString fills.
            return _g.MeasureString(_item.text, GetFont(), GetWidth(), GetFormat());
        }

        /// <summary>
        /// The paper width in millimetres, in the page's hundredths of an inch: 72 mm gives 283.
        /// </summary>
        int GetWidth()
        {
            return (int)(_paperWidth * 100 / 25.4);
        }

        Rectangle GetPosition()
        {
            int _x = 0;
            // Works on a local copy so the field still holds the item's start until SetLastY runs.
            int _y = this._y;

            if (_item.margin != null)
            {
                _x += _item.margin.left;
                _y += _item.margin.top;
            }

            // For an item at y 50 with margin top 4 and left 3, the box's top-left corner is (3,
            // 54).
            return new Rectangle(_x, _y, GetWidth(), (int)GetStringSize().Height);
        }

        StringFormat GetFormat()
        {            
            // All three formats share FitBlackBox and NoClip, so overhanging glyphs are not cut at
            // the rectangle edge; only Alignment differs.
            StringFormat _fLeft = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.NoClip);
            StringFormat _fCenter = new StringFormat(_fLeft);
            StringFormat _fRight = new StringFormat(_fLeft);
            _fCenter.Alignment = StringAlignment.Center;
            _fRight.Alignment = StringAlignment.Far;
            _fLeft.Alignment = StringAlignment.Near;

            if (!string.IsNullOrEmpty(_item.horizontalAlignment))
            {
                // Matching is case-sensitive, so Center returns null.
                switch (_item.horizontalAlignment)
                {
                    case "center":
                        return _fCenter;
                    case "left":
                        return _fLeft;
                    case "right":
                        return _fRight;
                }
            }            

            return null;
        }

        /// <summary>
        /// The top margin is added here as well as in GetPosition. For example, height 20, top 4
        /// and bottom 6 move y by 20 + 4 + 6 = 30.
        /// </summary>
        void SetLastY()
        {
            // Uses the same text, font, width and format as GetPosition, so the step equals the
            // drawn box height.
            _y += (int)GetStringSize().Height;
            if (_item.margin != null)
            {
                _y += _item.margin.top;
                _y += _item.margin.bottom;
            }
        }
    }
}
