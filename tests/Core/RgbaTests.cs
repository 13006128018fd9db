/*
 * Checks Rgba.Parse, which reads "#RRGGBB", "#RRGGBBAA" or three to four comma-separated 0 to 255
 * numbers into 0 to 1 channels, and gives back the fallback for other text.
 */
using System.Globalization;
using System.Threading;
using FarFutureWeaponry.Core;
using Xunit;

namespace FarFutureWeaponry.Tests.Core
{
    public class RgbaTests
    {
        /// <summary>
        /// Distinct channel values, so equality shows Parse returned the fallback as given.
        /// </summary>
        static readonly Rgba Fallback = new Rgba(0.1f, 0.2f, 0.3f, 0.4f);

        /// <summary>
        /// 0x80 is 128 and 128/255 is about 0.50196. Alpha is 1 when left out, spaces around
        /// numbers are allowed, and fractions count (127.5/255 = 0.5).
        /// </summary>
        [Theory]
        [InlineData("#FF8000", 1, 0.50196, 0, 1)]
        [InlineData("#00ff0080", 0, 1, 0, 0.50196)]
        [InlineData("255,0,127.5", 1, 0, 0.5, 1)]
        [InlineData(" 0 , 255 , 0 , 51 ", 0, 1, 0, 0.2)]
        [InlineData("300,-5,0", 1, 0, 0, 1)]   // clamped to 0-255
        public void Parse(string text, float r, float g, float b, float a)
        {
            Rgba c = Rgba.Parse(text, Fallback);
            Assert.Equal(r, c.R, 4);
            Assert.Equal(g, c.G, 4);
            Assert.Equal(b, c.B, 4);
            Assert.Equal(a, c.A, 4);
        }

        /// <summary>
        /// Short hex, non-hex digits, two or five parts and non-numeric parts all give the
        /// fallback.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("#FFF")]
        [InlineData("#GG0000")]
        [InlineData("1,2")]
        [InlineData("1,2,3,4,5")]
        [InlineData("red,0,0")]
        public void BadTextGivesTheFallback(string text)
        {
            Assert.Equal(Fallback, Rgba.Parse(text, Fallback));
        }

        [Fact]
        public void DecimalsUseADotInEveryCulture()
        {
            // Saved and restored in finally so the German culture, which writes decimals with a
            // comma, does not stay on this thread for later tests.
            CultureInfo was = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(0.5f, Rgba.Parse("127.5,0,0", Fallback).R, 4);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = was;
            }
        }
    }
}
