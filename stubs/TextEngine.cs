// Stand-in for the editing engine's plug-in host side that text sources are built against: the
// element base class, its text property, and the WPF layout helpers. Not the engine: plain WPF
// layout (XamlReader, FormattedText, RenderTargetBitmap) with only the members SourceText calls,
// and setProperty for the host to hand an element its property.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace melvimex
{
    public enum ResourceState
    {
        None,
        Creating,
        Ready
    }

    public class DrawSchedule
    {
        public long renderTime;
        public bool isStrictMode;
        public bool isStartTrigger;
    }

    public class PluginInfo
    {
        public string Name;
        public string Auth;
        public string DetailInfo;
        public string CharCode;
        public uint MajorVersion;
        public uint MinorVersion;
        public uint BuildVersion;
    }

    public static class Engine
    {
        public static CultureInfo CultureInfo = CultureInfo.CurrentUICulture;
    }

    public class CreateResourceAbortException : Exception
    {
        public CreateResourceAbortException(string message) : base(message)
        {
        }
    }

    public class CouldNotPlayException : Exception
    {
        public CouldNotPlayException(string message) : base(message)
        {
        }
    }

    public class BaseTextProperty
    {
        /// <summary>XAML of a FlowDocument, a Section or one Block.</summary>
        public string serializedBlocks;
        public int width;
        public int height;
        public double resolutionWidth;
        public double resolutionHeight;
        public bool isVertical;
        public bool isStaffRollMode;
        public double scrollSpeedRate;
        /// <summary>How many of the laid-out pieces are shown.</summary>
        public int textDispCount;
        public bool restrictRendering;
        public DropShadowEffect dropShadowBitmapEffect;

        /// <summary>
        /// The title-safe padding: 5% of the resolution on each side.
        /// </summary>
        public static Thickness GetSafePadding(double resolutionWidth, double resolutionHeight)
        {
            return new Thickness(resolutionWidth * 0.05, resolutionHeight * 0.05, resolutionWidth * 0.05, resolutionHeight * 0.05);
        }
    }

    public static class FlowDocumentHelper
    {
        public class DrawFormattedTextGeometryInfo
        {
            /// <summary>The page the geometry falls on, counted from 0.</summary>
            public int drawPage;
            public Geometry geometry;
            public Brush foreground;
        }

        public static List<Block> ParseXamlReaderFormats(string serializedBlocks)
        {
            object parsed = XamlReader.Parse(serializedBlocks);
            FlowDocument document = parsed as FlowDocument;
            if (document != null)
            {
                return new List<Block>(document.Blocks);
            }
            Section section = parsed as Section;
            if (section != null)
            {
                return new List<Block>(section.Blocks);
            }
            return new List<Block> { (Block)parsed };
        }

        /// <summary>
        /// Lays the blocks out one under another inside the margin, wrapping at its width; a block
        /// that does not fit below the last starts the next page. Text is laid out horizontally.
        /// </summary>
        public static List<DrawFormattedTextGeometryInfo> GetFormattedTextGeometrySet(List<Block> blocks, CultureInfo culture, double width, double height, Thickness margin, bool isVertical)
        {
            List<DrawFormattedTextGeometryInfo> result = new List<DrawFormattedTextGeometryInfo>();
            double top = margin.Top;
            int page = 0;
            foreach (Block block in blocks)
            {
                string text = new TextRange(block.ContentStart, block.ContentEnd).Text;
                Typeface typeface = new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch);
                FormattedText formatted = new FormattedText(text, culture, block.FlowDirection, typeface, block.FontSize, block.Foreground, 1.0);
                formatted.MaxTextWidth = Math.Max(1.0, width - margin.Left - margin.Right);
                formatted.TextAlignment = block.TextAlignment;
                if (top > margin.Top && top + formatted.Height > height - margin.Bottom)
                {
                    page++;
                    top = margin.Top;
                }
                DrawFormattedTextGeometryInfo info = new DrawFormattedTextGeometryInfo();
                info.drawPage = page;
                info.geometry = formatted.BuildGeometry(new Point(margin.Left, top));
                info.foreground = block.Foreground;
                result.Add(info);
                top += formatted.Height;
            }
            return result;
        }
    }

    /// <summary>
    /// Base of a text source: its clip times, its resource state, and the property the host gives.
    /// </summary>
    public abstract class TextSourceElement : IDisposable
    {
        public static Thickness Margin;
        public PluginInfo Info = new PluginInfo();
        public ResourceState InstanceResourceState { get; protected set; }
        public long Duration { get; set; }
        public long InPoint { get; private set; }
        public long OutPoint { get; private set; }
        /// <summary>Where the clip starts on the host's timeline.</summary>
        public long StartTime { get; set; }
        BaseTextProperty property;
        bool requestRendering;

        /// <summary>
        /// Hands the element its property and asks it to lay the text out again.
        /// </summary>
        public void setProperty(BaseTextProperty textProperty)
        {
            property = textProperty;
            requestRendering = true;
        }

        public void setInPoint(long time)
        {
            InPoint = time;
        }

        public void setOutPoint(long time)
        {
            OutPoint = time;
        }

        protected BaseTextProperty getProperty(long renderTime)
        {
            return property;
        }

        protected bool checkRequestRendering()
        {
            return requestRendering;
        }

        protected void dequeueRequestRendering()
        {
            requestRendering = false;
        }

        /// <summary>
        /// True while the schedule's time lies inside the clip on the timeline.
        /// </summary>
        protected bool isPlayTime(DrawSchedule schd)
        {
            return schd.renderTime >= StartTime && schd.renderTime < StartTime + OutPoint - InPoint;
        }

        /// <summary>
        /// Draws the first textDispCount geometries of page bakedRow, seen through renderingRect,
        /// into a frozen bitmap of renderingRect's size.
        /// </summary>
        protected BitmapSource drawToBitmapSource(List<FlowDocumentHelper.DrawFormattedTextGeometryInfo> geometries, BaseTextProperty textProperty, DropShadowEffect effect, int textDispCount, Rect renderingRect, int bakedRow)
        {
            DrawingVisual visual = new DrawingVisual();
            visual.Effect = effect;
            using (DrawingContext context = visual.RenderOpen())
            {
                context.PushTransform(new TranslateTransform(-renderingRect.X, -renderingRect.Y));
                for (int i = 0; i < geometries.Count && i < textDispCount; i++)
                {
                    if (geometries[i].drawPage == bakedRow)
                    {
                        context.DrawGeometry(geometries[i].foreground, null, geometries[i].geometry);
                    }
                }
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)renderingRect.Width, (int)renderingRect.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        public virtual object deepCopy()
        {
            return MemberwiseClone();
        }

        public virtual bool isResourceReady(DrawSchedule schd)
        {
            return InstanceResourceState == ResourceState.Ready;
        }

        public abstract void initMediaInfo();
        public abstract PluginResource CreatePluginResource();
        public abstract void SetPluginResource(PluginResource res);
        public abstract void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting);
        public abstract void OnClearInstanceResource();
        public abstract bool isReadyToDraw(DrawSchedule schd);
        public abstract void onPreDraw(DrawSchedule next_schedule);
        public abstract void OnDraw(TargetTexture output, DrawSchedule info);
        public abstract void saveOptionalData(Dictionary<string, string> table);
        public abstract void setOptionalData(Dictionary<string, string> table);

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
