/*
 * Draws its string Content as white-filled text in bold Arial, with the font size taken from Tag;
 * the text is turned into geometry once and reused on later renders.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EyefinityPro
{
    /// <summary>
    /// Displayed on each display when "Identify" is selected.
    /// </summary>
    public class IdentifyText : ContentControl
    {
        private Geometry _textGeometry;

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (_textGeometry == null)
            {
                // Built on first render, so Content and Tag must be set by then; a later Content
                // change is drawn only after CreateText runs again.
                CreateText();
            }

            var fill = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            var pen = new Pen(new SolidColorBrush(Colors.Black), 0);

            drawingContext.DrawGeometry(fill, pen, _textGeometry);
        }

        public void CreateText()
        {
            // Content must be a string and Tag a boxed double, or these casts throw
            // InvalidCastException.
            FormattedText formattedText = new FormattedText(
                (string)Content,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(
                    new FontFamily("Arial"),
                    FontStyles.Normal,
                    FontWeights.Bold,
                    FontStretches.Normal),
                (double)Tag, // font size passed in xaml into Tag.
                Brushes.Black);

            _textGeometry = formattedText.BuildGeometry(new Point(0, 0));
        }
    }
}
