// Stand-in for the host ERP's API: tools, types and attributes shared by every part.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soneta.Tools
{
    public static class CoreTools
    {
        /// <summary>
        /// The text comes back unchanged in this stub, whereas the host's Translate gives it in the
        /// current interface language.
        /// </summary>
        public static string Translate(string text) => text;
        /// <summary>
        /// The context and culture arguments are ignored here; the host uses them to choose the
        /// translation.
        /// </summary>
        public static string Translate(string text, object context, System.Globalization.CultureInfo culture) => text;
        public static string TranslateIgnore(string text) => text;
        /// <summary>
        /// This stub only fills the arguments into the format, while the host first translates the
        /// format string.
        /// </summary>
        public static string TranslateFormat(string format, params object[] args) => string.Format(format, args);

        public static IEnumerable<T> SelectRecursive<T>(IEnumerable<T> items, Func<T, IEnumerable<T>> children)
        {
            foreach (var item in items)
            {
                yield return item;
                var sub = children(item);
                if (sub != null)
                    foreach (var s in SelectRecursive(sub, children))
                        yield return s;
            }
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static bool IsNullOrWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s);
        public static TResult[] ToArray<T, TResult>(this IList<T> list, Func<T, TResult> selector) => list.Select(selector).ToArray();
    }

    /// <summary>Progress of a long action, written to standard output.</summary>
    public static class TraceInfo
    {
        static string phase;
        public static void WriteProgressPhase(string name) => phase = name;
        public static void WriteProgress(string text) => Console.WriteLine("[" + text + "] " + phase);
        /// <summary>
        /// The percentage is ignored in this stub, while the host moves its progress bar.
        /// </summary>
        public static void SetProgressBar(int percent) { }
    }

    /// <summary>A name with a stream, or the bytes of one.</summary>
    public class NamedStream
    {
        readonly Func<System.IO.Stream> stream;
        public NamedStream(string fileName, Func<System.IO.Stream> stream) { FileName = fileName; this.stream = stream; }
        public NamedStream(string fileName, byte[] bytes) : this(fileName, () => new System.IO.MemoryStream(bytes)) { }
        public string FileName { get; }
        public System.IO.Stream GetStream() => stream();
    }
}

namespace Soneta.Types
{
    [AttributeUsage(AttributeTargets.All)]
    public class CaptionAttribute : Attribute
    {
        public CaptionAttribute(string text) { Text = text; }
        public string Text { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PriorityAttribute : Attribute
    {
        public PriorityAttribute(int value) { Value = value; }
        public int Value { get; }
    }

    public struct Percent
    {
        readonly int done, of;
        public Percent(int done, int of) { this.done = done; this.of = of; }
        public override string ToString() => (of == 0 ? 100 : done * 100 / of) + "%";
    }

    /// <summary>A Guid written as text, converting to Guid.</summary>
    public struct UniqueGuid
    {
        readonly Guid guid;
        public UniqueGuid(string text) { guid = new Guid(text); }
        public static implicit operator Guid(UniqueGuid g) => g.guid;
        public override string ToString() => guid.ToString();
    }
}

namespace Soneta.Langs
{
    [AttributeUsage(AttributeTargets.All)]
    public class TranslateIgnoreAttribute : Attribute { }
}
