/*
 * Pins the rules that reads rest on, apart from PowerPoint. SlideWindow pages slides by character
 * budget and clock. SlideImageSize bounds the image side and keeps the slide's shape.
 * SlideVocabulary maps shape and placeholder types to names and writes colours as hex. In the
 * Window helper every slide is a dictionary of its index and the same text, so each slide
 * serialises to the same size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rensaren.PowerPointDriver.Core;
using Xunit;

namespace Rensaren.PowerPoint.Tests {
    /// <summary>The rules the reads rest on.</summary>
    public sealed class ReadingRules {
        private static IDictionary<string, object> Window(int count, string text, Dictionary<string, object> parameters, Func<bool> outOfTime = null) {
            return SlideWindow.Read(count, parameters,
                index => new Dictionary<string, object> { { "index", (double)index }, { "text", text } },
                outOfTime ?? (() => false));
        }

        [Fact]
        public void SlideWindowStopsWhereTheBudgetIsSpent() {
            // Each slide is 33 characters of JSON, so a budget of 70 holds two of them.
            var window = Window(5, "0123456789", new Dictionary<string, object> { { "from", 2d }, { "maxChars", 70d } });
            Assert.Equal(new[] { 2d, 3d }, ((List<object>)window["slides"]).Select(s => (double)((IDictionary<string, object>)s)["index"]));
            // After slides 2 and 3 fit the budget, reading would go on at slide 4.
            Assert.Equal(4d, window["nextSlide"]);
            Assert.Equal(false, window["complete"]);
        }

        [Fact]
        public void SlideWindowClipsALoneSlideThatDoesNotFit() {
            // The first slide alone is larger than the 40-character budget. It is still returned,
            // with its text cut to 40 characters and truncated set. complete is true because the
            // asked range ends at slide 1.
            var window = Window(3, new string('x', 100), new Dictionary<string, object> { { "to", 1d }, { "maxChars", 40d } });
            var slide = (IDictionary<string, object>)((List<object>)window["slides"]).Single();
            Assert.Equal(40, ((string)slide["text"]).Length);
            Assert.Equal(true, window["truncated"]);
            Assert.Equal(true, window["complete"]);
        }

        [Fact]
        public void SlideWindowGivesOneSlideWhenTheClockHasRunOut() {
            // Even with the clock already out, one slide is returned and nextSlide points past it,
            // so every call makes progress.
            var window = Window(3, "a", new Dictionary<string, object>(), () => true);
            Assert.Single((List<object>)window["slides"]);
            Assert.Equal(2d, window["nextSlide"]);
        }

        /// <summary>
        /// Asked sides are clamped between 256 and 1600. 100 rises to 256, 900 stays, and 5000
        /// falls to 1600.
        /// </summary>
        [Theory]
        [InlineData(100, 256)]
        [InlineData(900, 900)]
        [InlineData(5000, 1600)]
        public void SlideImageSideIsBounded(int asked, int side) {
            Assert.Equal(side, SlideImageSize.Side(asked));
        }

        /// <summary>
        /// With 540 by 960 and side 400, the longer edge gets 400 and the other gets 400 × 540 /
        /// 960 = 225. With 10000 by 1, the short edge still gets at least one pixel.
        /// </summary>
        [Theory]
        [InlineData(540, 960, 400, 225, 400)]
        [InlineData(10000, 1, 256, 256, 1)]
        public void SlideImageKeepsTheSlidesShape(double slideWidth, double slideHeight, int side, int width, int height) {
            int w, h;
            SlideImageSize.Fit(slideWidth, slideHeight, side, out w, out h);
            Assert.Equal(new[] { width, height }, new[] { w, h });
        }

        [Fact]
        public void SlideImageRefusesASlideWithNoSize() {
            int w, h;
            // A zero width throws ArgumentException, so no division by a zero dimension is
            // attempted.
            Assert.Throws<ArgumentException>(() => SlideImageSize.Fit(0, 540, 256, out w, out h));
        }

        [Theory]
        [InlineData(13, "picture")]
        [InlineData(99, "other")]
        public void SlideVocabularyNamesShapeKinds(int type, string kind) {
            Assert.Equal(kind, SlideVocabulary.ShapeKind(type));
        }

        [Theory]
        [InlineData(3, "center_title")]
        [InlineData(0, "other")]
        public void SlideVocabularyNamesPlaceholders(int type, string name) {
            Assert.Equal(name, SlideVocabulary.Placeholder(type));
        }

        [Fact]
        public void SlideVocabularyWritesColoursRedFirst() {
            // The input stores red in the low byte: 0x0080FF is blue 00, green 80, red FF, which
            // is written as #FF8000.
            Assert.Equal("#FF8000", SlideVocabulary.Hex(0x0080FF));
        }
    }
}
