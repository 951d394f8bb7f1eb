// Stand-in for the CAD host's API, written for this project: the command line. Each prompt writes
// its message and reads one reply a line; a reply that it can't take is answered with why, and the
// prompt asks again. The end of the input cancels every prompt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Cancel, None, OK, Keyword }

    // Each keyword has a local name, shown and typed, and a global name, which is given back.
    public class KeywordCollection
    {
        readonly List<(string Local, string Global)> names = new();

        public void Clear() => names.Clear();

        public void Add(string name) => Add(name, name);

        // A name holds only letters, digits and hyphens; the host refuses any other character.
        public void Add(string localName, string globalName) =>
            names.Add(new[] { localName, globalName }.All(name => name.All(c => char.IsLetterOrDigit(c) || c == '-'))
                ? (localName, globalName) : throw new ArgumentException($"Invalid keyword \"{localName}\"."));

        // No keyword is a default here, so both forms read the same.
        public string GetDisplayString(bool withoutDefault) => string.Join("/", names.Select(n => n.Local));

        // The global name of the keyword that the reply names by either name, ignoring case; else null.
        internal string Match(string reply) => names.FirstOrDefault(n =>
            reply.Equals(n.Local, StringComparison.OrdinalIgnoreCase) || reply.Equals(n.Global, StringComparison.OrdinalIgnoreCase)).Global;
    }

    public class PromptOptions(string message)
    {
        public string Message { get; set; } = message;

        public bool AllowNone { get; set; }

        public KeywordCollection Keywords { get; } = new();
    }

    public class SelectionTextInputEventArgs : EventArgs
    {
        public string Input { get; init; }
    }

    public class PromptSelectionOptions
    {
        public KeywordCollection Keywords { get; } = new();

        public string MessageForAdding { get; set; } = "Select objects: ";

        public bool SingleOnly { get; set; }

        // Kept; a typed pick has no space to pick in.
        public bool SinglePickInSpace { get; set; }

        public event EventHandler<SelectionTextInputEventArgs> KeywordInput;

        // Hands the keyword to the handlers; false when none listens.
        internal bool OnKeywordInput(string keyword)
        {
            KeywordInput?.Invoke(this, new SelectionTextInputEventArgs { Input = keyword });
            return KeywordInput != null;
        }
    }

    public class PromptEntityOptions(string message) : PromptOptions(message)
    {
        internal string RejectMessage;
        internal Type AllowedClass;

        public void SetRejectMessage(string message) => RejectMessage = message;

        // Types derived from type pass too, as the plug-in's comment says; the flag is not read.
        public void AddAllowedClass(Type type, bool match) => AllowedClass = type;
    }

    // The base point is kept for the caller; a typed reply draws no rubber band.
    public class PromptPointOptions(string message) : PromptOptions(message)
    {
        public Point3d BasePoint { get; set; }

        public bool UseBasePoint { get; set; }

        public bool UseDashedLine { get; set; }
    }

    public class PromptNumericalOptions(string message) : PromptOptions(message)
    {
        public bool AllowArbitraryInput { get; set; }

        public bool AllowZero { get; set; }

        public bool AllowNegative { get; set; }
    }

    public class PromptDoubleOptions(string message) : PromptNumericalOptions(message) { }

    public class PromptIntegerOptions(string message) : PromptNumericalOptions(message)
    {
        public int DefaultValue { get; set; }

        public bool UseDefaultValue { get; set; }
    }

    public class PromptStringOptions(string message) : PromptOptions(message)
    {
        public bool AllowSpaces { get; set; }
    }

    public class PromptKeywordOptions(string message) : PromptOptions(message) { }

    public class PromptResult
    {
        public PromptStatus Status { get; init; }

        public string StringResult { get; init; }
    }

    public class SelectionSet(ObjectId[] ids)
    {
        public ObjectId[] GetObjectIds() => ids;
    }

    public class PromptSelectionResult : PromptResult
    {
        public SelectionSet Value { get; init; }
    }

    public class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; init; }
    }

    public class PromptPointResult : PromptResult
    {
        public Point3d Value { get; init; }
    }

    public class PromptDoubleResult : PromptResult
    {
        public double Value { get; init; }
    }

    public class PromptIntegerResult : PromptResult
    {
        public int Value { get; init; }
    }

    public class Editor(TextReader input, TextWriter output, Database database)
    {
        // The drawing's current selection.
        public ObjectId[] ImpliedSelection { get; private set; }

        public void WriteMessage(string message) => output.Write(message);

        // Says that the drawing was regenerated, unless CMDECHO is 0.
        public void Regen()
        {
            if (Convert.ToInt32(Application.GetSystemVariable("CMDECHO")) != 0) WriteMessage("\nRegenerating drawing.");
        }

        public void SetImpliedSelection(ObjectId[] ids) => ImpliedSelection = ids;

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions());

        // Picks the objects that each reply numbers until an empty reply, or the first pick with SingleOnly.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            var picked = new List<ObjectId>();
            return Ask(options.MessageForAdding, null, reply =>
            {
                string keyword = options.Keywords.Match(reply);
                if (keyword != null)
                {
                    return options.OnKeywordInput(keyword) ? null : new PromptSelectionResult { Status = PromptStatus.Keyword, StringResult = keyword };
                }
                foreach (string number in reply.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Pick(number) is DBObject obj) picked.Add(obj.ObjectId);
                }
                bool done = reply == "" || options.SingleOnly && picked.Count > 0;
                return done ? new PromptSelectionResult { Status = PromptStatus.OK, Value = new SelectionSet(picked.ToArray()) } : null;
            });
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options) => Ask(options.Message, options, reply =>
        {
            DBObject obj = Pick(reply);
            if (obj == null) return null;
            if (options.AllowedClass?.IsInstanceOfType(obj) == false)
            {
                WriteMessage("\n" + options.RejectMessage);
                return null;
            }
            return new PromptEntityResult { Status = PromptStatus.OK, ObjectId = obj.ObjectId };
        });

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        // Takes "x,y" or "x,y,z".
        public PromptPointResult GetPoint(PromptPointOptions options) => Ask(options.Message, options, reply =>
        {
            double?[] xyz = reply.Split(',').Select(Parse).ToArray();
            if (xyz.Length is 2 or 3 && xyz.All(v => v != null))
            {
                return new PromptPointResult { Status = PromptStatus.OK, Value = new Point3d(xyz[0].Value, xyz[1].Value, xyz.ElementAtOrDefault(2) ?? 0) };
            }
            WriteMessage("\nA point is typed as x,y or x,y,z.");
            return null;
        });

        public PromptDoubleResult GetDouble(PromptDoubleOptions options) =>
            Number(options, options.Message, Parse, value => new PromptDoubleResult { Status = PromptStatus.OK, Value = value });

        // With UseDefaultValue, shows the default value, and an empty reply takes it.
        public PromptIntegerResult GetInteger(PromptIntegerOptions options) =>
            Number(options, options.UseDefaultValue ? $"{options.Message} <{options.DefaultValue}>: " : options.Message, reply => int.TryParse(reply, out int whole) ? whole : null,
                value => new PromptIntegerResult { Status = PromptStatus.OK, Value = (int)value });

        public PromptResult GetString(PromptStringOptions options) => Ask(options.Message, null, reply =>
            new PromptResult { Status = PromptStatus.OK, StringResult = options.AllowSpaces ? reply : reply.Split(' ')[0] });

        public PromptResult GetKeywords(PromptKeywordOptions options) =>
            Ask($"{options.Message} [{options.Keywords.GetDisplayString(true)}]: ", options, reply =>
            {
                WriteMessage("\nInvalid option keyword.");
                return (PromptResult)null;
            }, PromptStatus.OK);

        // Writes the message and reads replies until answer gives a result; null asks again. With options, a
        // keyword ends the prompt with onKeyword, and an empty reply takes the default value where one is used,
        // else ends with None if allowed, else asks again.
        T Ask<T>(string message, PromptOptions options, Func<string, T> answer, PromptStatus onKeyword = PromptStatus.Keyword)
            where T : PromptResult, new()
        {
            while (true)
            {
                WriteMessage(message);
                string reply = input.ReadLine()?.Trim();
                if (reply == null) return new T { Status = PromptStatus.Cancel };
                if (reply == "" && options is PromptIntegerOptions { UseDefaultValue: true } integer) reply = $"{integer.DefaultValue}";
                T result = options == null ? answer(reply)
                    : options.Keywords.Match(reply) is string keyword ? new T { Status = onKeyword, StringResult = keyword }
                    : reply != "" ? answer(reply)
                    : options.AllowNone ? new T { Status = PromptStatus.None } : null;
                if (result != null) return result;
            }
        }

        // A number that parse can read, refused where zero or negative is not allowed; other text is a
        // keyword with AllowArbitraryInput.
        T Number<T>(PromptNumericalOptions options, string message, Func<string, double?> parse, Func<double, T> ok)
            where T : PromptResult, new() => Ask(message, options, reply =>
        {
            double? value = parse(reply);
            string why;
            if (value == null && options.AllowArbitraryInput) return new T { Status = PromptStatus.Keyword, StringResult = reply };
            if (value == null) why = "That is not a number that can be taken here.";
            else if (value == 0 && !options.AllowZero) why = "Zero is not allowed.";
            else if (value < 0 && !options.AllowNegative) why = "A negative number is not allowed.";
            else return ok(value.Value);
            WriteMessage("\n" + why);
            return null;
        });

        // The object that a typed number names; else null, after saying that the drawing lacks it.
        DBObject Pick(string number)
        {
            DBObject obj = int.TryParse(number, out int n) ? database.Find(new ObjectId(n)) : null;
            if (obj == null) WriteMessage($"\nThe drawing has no object {number}.");
            return obj;
        }

        static double? Parse(string text) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
    }
}
