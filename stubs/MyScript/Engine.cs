// Stand-in for the MyScript iink handwriting engine (not served here). It has no handwriting
// model: an editor keeps the pointer events of its part, and exports that ink as one '|' per
// stroke. Engine.Create refuses every certificate; only a test's own call makes an Engine.
using MyScript.IInk.Graphics;
using MyScript.IInk.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyScript.IInk
{
    public sealed class Engine
    {
        internal Engine() { }

        public static Engine Create(byte[] certificate)
        {
            throw new InvalidOperationException("MyScript: invalid certificate");
        }

        public Configuration Configuration { get; } = new Configuration();

        public Renderer CreateRenderer(float dpiX, float dpiY, IRenderTarget target) => new Renderer();

        public Editor CreateEditor(Renderer renderer) => new Editor();

        /// <summary>
        /// The path is ignored and no file is created or read, unlike iink, whose content packages
        /// are files on disk.
        /// </summary>
        public ContentPackage CreatePackage(string path) => new ContentPackage();

        public ContentPackage OpenPackage(string path) => new ContentPackage();
    }

    public sealed class Configuration
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetString(string key, string value) => values[key] = value;

        public void SetStringArray(string key, string[] value) => values[key] = value;

        public void SetBoolean(string key, bool value) => values[key] = value;
    }

    public sealed class Renderer : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class ContentPackage : IDisposable
    {
        public ContentPart CreatePart(string type) => new ContentPart();

        public void Dispose() { }
    }

    public sealed class ContentPart : IDisposable
    {
        internal readonly List<PointerEvent> events = new List<PointerEvent>();

        public void Dispose() { }
    }

    public sealed class Editor : IDisposable
    {
        public void Dispose() { }

        public Configuration Configuration { get; } = new Configuration();

        public ContentPart Part { get; set; }

        public int ViewWidth { get; private set; }

        public int ViewHeight { get; private set; }

        /// <summary>
        /// The provider is ignored, unlike iink, which uses it to measure text.
        /// </summary>
        public void SetFontMetricsProvider(IFontMetricsProvider fontMetricsProvider) { }

        public void SetViewSize(int width, int height)
        {
            ViewWidth = width;
            ViewHeight = height;
        }

        public void Clear() => Part?.events.Clear();

        public void PointerEvents(PointerEvent[] events, bool processGestures) => Part.events.AddRange(events);

        /// <summary>
        /// Returns at once, unlike iink, where it blocks until the editor's pending work is done.
        /// </summary>
        public void WaitForIdle() { }

        /// <summary>The ink of the given part, or of the editor's part when null: one '|' per stroke.</summary>
        public string Export_(ContentPart part, MimeType mimeType) =>
            new string('|', (part ?? Part).events.Count(e => e.EventType == PointerEventType.DOWN));
    }

    public struct PointerEvent
    {
        public PointerEventType EventType;
        public float X;
        public float Y;
        public long T;
        public float F;
        public PointerType PointerType;
        public int PointerId;
    }

    public enum PointerEventType { DOWN, MOVE, UP }

    public enum PointerType { PEN }

    public enum MimeType { TEXT }
}

namespace MyScript.IInk.Graphics
{
    public interface IRenderTarget { }
}

namespace MyScript.IInk.Text
{
    public interface IFontMetricsProvider { }
}

namespace MyScript.IInk.UIReferenceImplementation
{
    public class FontMetricsProvider : Text.IFontMetricsProvider
    {
        public FontMetricsProvider(float dpiX, float dpiY) { }
    }
}
