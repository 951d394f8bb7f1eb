/*
 * Wraps AutoCAD editor prompts for selections, points, numbers, strings, keywords and entities as
 * static Try methods. Each one runs a single prompt on the active document's editor and reports
 * through its bool whether the input was accepted. The value comes back through an out parameter
 * that starts as null, ObjectId.Null or empty. The keyword-aware selection methods number each
 * keyword in its display name and send typed keywords to a caller-supplied handler. Those methods
 * also return true on a keyword result, so callers must check the out value before using it. No
 * state is kept between calls, and most methods read MdiActiveDocument when called, so a document
 * must be active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace User_Functions
{
    public class User_Handler
    {
        /// <summary>
        /// Regenerates the drawing with CMDECHO set to 0, then restores the saved value in finally,
        /// so the caller's echo setting comes back even if Regen throws.
        /// </summary>
        public static void SilentRegen()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            object cmdecho = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDECHO");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CMDECHO", 0);

            try
            {
                ed.Regen();
            }
            finally
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CMDECHO", cmdecho);
            }
        }



        /// <summary>
        /// Makes ids the implied selection of the active editor and then runs a quiet regeneration.
        /// </summary>
        public static void SetSelection(ObjectId[] ids)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            ed.SetImpliedSelection(ids);
            SilentRegen();
        }


        /// <summary>
        /// Keywords get the set's own text as global name and a display name numbered in the set's
        /// enumeration order, so {Pattern, ResetPattern} appear as "0-Pattern" and
        /// "1-ResetPattern". The handler is called through the KeywordInput event. It returns true
        /// with ids filled on OK and true with ids still null on a Keyword status, so callers must
        /// test ids for null. Any other status returns false.
        /// </summary>
        public static bool TrySelectEntities(string userMessage, HashSet<string> kws, Action<string> kwHandler, out ObjectId[] ids)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            ids = null;
            PromptSelectionOptions pso = new PromptSelectionOptions();
            // Clearing the list first means only the caller's keywords are offered.
            pso.Keywords.Clear();

            int counter = 0;
            // counter is only advanced inside the foreach below, so numbering begins at 0 for each
            // call.
            pso.KeywordInput += (sender, e) =>
            {
                kwHandler(e.Input);
            };

            foreach (var kw in kws)
            {
                pso.Keywords.Add(kw, $"{counter++}-{kw}");
            }

            // The keyword display string is placed in brackets after the caller's message and
            // becomes the prompt shown while objects are added.
            string msg = $"{userMessage} [{pso.Keywords.GetDisplayString(true)}] : ";
            pso.MessageForAdding = msg;

            var selection = ed.GetSelection(pso);

            if (selection.Status == PromptStatus.OK)
            {
                ids = selection.Value.GetObjectIds();
                return true;
            }
            else if (selection.Status == PromptStatus.Keyword)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs a selection with options the caller has already built. It follows the same rule as
        /// the keyword overload: true with ids on OK, true with null ids on Keyword, false
        /// otherwise.
        /// </summary>
        public static bool TrySelectEntities(PromptSelectionOptions pso, out ObjectId[] ids)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            ids = null;

            PromptSelectionResult selection = ed.GetSelection(pso);

            if (selection.Status == PromptStatus.OK)
            {
                ids = selection.Value.GetObjectIds();
                return true;
            }
            else if (selection.Status == PromptStatus.Keyword)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes msg as a separate line before prompting. It returns true only when the selection
        /// succeeds and holds at least one object id.
        /// </summary>
        public static bool TrySelectEntities(string msg, out ObjectId[] ids)
        {
            ids = null;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptSelectionResult ptr = null;

            WriteLine(msg);
            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                SingleOnly = false,
                SinglePickInSpace = true
            };
            ptr = ed.GetSelection();
            if (ptr.Status != PromptStatus.OK) return false;

            ids = ptr.Value.GetObjectIds();
            return ids.Count() != 0;
        }



        /// <summary>
        /// Each prompt text starts with "\n", so it appears on a fresh command-line line. Any
        /// status other than OK leaves pt null and returns false.
        /// </summary>
        public static bool TryGetPoint(string msg, out Point3d? pt)
        {
            pt = null;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptPointResult ppr = ed.GetPoint("\n" + msg);
            if (ppr.Status != PromptStatus.OK) return false;
            pt = ppr.Value;
            return true;
        }

        /// <summary>
        /// Draws a dashed rubber-band line from basept to the cursor while the user picks the
        /// second point.
        /// </summary>
        public static bool TryGetPoint(string msg, Point3d basept, out Point3d? pt)
        {
            pt = null;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            PromptPointOptions ppo = new PromptPointOptions("\n" + msg);
            ppo.BasePoint = basept;
            ppo.UseBasePoint = true;
            ppo.UseDashedLine = true;

            PromptPointResult ppr = ed.GetPoint(ppo);

            if (ppr.Status != PromptStatus.OK) return false;
            pt = ppr.Value;
            return true;
        }

        /// <summary>
        /// Uses the caller's options unchanged. number is set only when the status is OK.
        /// </summary>
        public static bool TryGetDouble(PromptDoubleOptions opt, out double? number)
        {
            number = null;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptDoubleResult pdr = ed.GetDouble(opt);
            if (pdr.Status != PromptStatus.OK) return false;
            number = pdr.Value;
            return true;
        }

        /// <summary>
        /// Negative, zero and empty input are all permitted by the options. An empty reply still
        /// yields false here, because only an OK status sets number.
        /// </summary>
        public static bool TryGetDouble(string msg, out double? number)
        {
            number = null;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptDoubleOptions pdo = new PromptDoubleOptions("\n" + msg);
            pdo.AllowArbitraryInput = true;
            pdo.AllowNone = true;
            pdo.AllowNegative = true;
            pdo.AllowZero = true;
            PromptDoubleResult pdr = ed.GetDouble(pdo);
            if (pdr.Status != PromptStatus.OK) return false;
            number = pdr.Value;
            return true;
        }

        /// <summary>
        /// The prompt offers default_value as its default, which is 0 unless given. Any status
        /// other than OK leaves number null.
        /// </summary>
        public static bool TryGetInt(string msg, out int? number, int default_value = 0)
        {
            number = null;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptIntegerOptions pio = new PromptIntegerOptions("\n" + msg);
            pio.AllowArbitraryInput = true;
            pio.AllowNone = true;
            pio.AllowZero = true;
            pio.AllowNegative = true;
            pio.DefaultValue = default_value;
            pio.UseDefaultValue = true;
            PromptIntegerResult pir = ed.GetInteger(pio);
            if (pir.Status != PromptStatus.OK) return false;
            number = pir.Value;
            return true;
        }

        /// <summary>
        /// Works like the keyword selection overload but with SingleOnly set, so one pick ends the
        /// prompt. id takes the first selected object, or ObjectId.Null if none. A Keyword status
        /// returns true with id still Null.
        /// </summary>
        public static bool TryGetEntity(string userMessage, HashSet<string> kws, Action<string> kwHandler, out ObjectId id)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            id = ObjectId.Null;
            ObjectId[] ids;
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.Keywords.Clear();

            int counter = 0;
            pso.KeywordInput += (sender, e) =>
            {
                kwHandler(e.Input);
            };

            foreach (var kw in kws)
            {
                pso.Keywords.Add(kw, $"{counter++}-{kw}");
            }

            string msg = $"{userMessage} [{pso.Keywords.GetDisplayString(true)}] : ";
            pso.MessageForAdding = msg;
            pso.SingleOnly = true;

            var selection = ed.GetSelection(pso);

            if (selection.Status == PromptStatus.OK)
            {
                ids = selection.Value.GetObjectIds();
                id = ids.FirstOrDefault();
                return true;
            }
            else if (selection.Status == PromptStatus.Keyword)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both outcomes return true: on OK only id is set, and on Keyword only stringResult is
        /// set. A caller tells them apart by whether id is Null or stringResult is empty.
        /// </summary>
        public static bool TryGetEntity(PromptEntityOptions opts, out ObjectId id, out string stringResult)
        {
            id = ObjectId.Null;
            stringResult = string.Empty;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptEntityResult per = ed.GetEntity(opts);

            if (per.Status == PromptStatus.OK)
            {
                id = per.ObjectId;
                return true;
            }
            else if (per.Status == PromptStatus.Keyword)
            {
                stringResult = per.StringResult;
                return true;
            }
            return false;
        }

        /// <summary>
        /// AddAllowedClass with true as its second argument accepts only objects of exactly type t,
        /// not of derived types. Picks of other types are refused with the reject message, and the
        /// prompt continues.
        /// </summary>
        public static bool TryGetEntity(string msg, Type t, out ObjectId id)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            id = ObjectId.Null;
            var peo = new PromptEntityOptions("\n" + msg);
            peo.SetRejectMessage("Please Select Block Reference Only.");
            peo.AddAllowedClass(t, true);
            peo.AllowNone = false;
            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return false;
            id = per.ObjectId;
            if (id != ObjectId.Null)
            {
                id = per.ObjectId;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// AllowSpaces lets the reply include spaces, so the space bar does not end input. output
        /// stays empty on any status other than OK.
        /// </summary>
        public static bool TryGetString(string msg, out string output)
        {
            output = string.Empty;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptStringOptions pstro = new PromptStringOptions("\n" + msg);
            pstro.AllowSpaces = true;
            PromptResult pr = ed.GetString(pstro);
            if (pr.Status != PromptStatus.OK) return false;
            output = pr.StringResult;
            return true;
        }

        public static bool TryGetString(PromptStringOptions opts, out string output)
        {
            output = string.Empty;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptResult pr = ed.GetString(opts);
            if (pr.Status != PromptStatus.OK) return false;
            output = pr.StringResult;
            return true;
        }

        /// <summary>
        /// A null doc falls back to the active document. A null msg writes nothing at all.
        /// </summary>
        public static void WriteLine(string msg, Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (doc == null) doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            if (msg != null)
            {
                ed.WriteMessage($"\n{msg}");
            }

        }

        /// <summary>
        /// A null msg is interpolated as empty text, so the call still writes a blank line.
        /// </summary>
        public static void WriteLine(string msg)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            ed.WriteMessage($"\n{msg}");
        }

        /// <summary>
        /// The check here runs before any prompt: a non-null defaultKeyword that is not in options
        /// returns false immediately. After the prompt, any status other than OK returns false but
        /// leaves outputKeyword set to defaultKeyword. A reply of "1-No" is returned as "No".
        /// </summary>
        public static bool TryGetKeywords(string msg, HashSet<string> options, string defaultKeyword, out string outputKeyword)
        {
            outputKeyword = null;
            if (defaultKeyword != null && !options.Contains(defaultKeyword)) return false;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            int counter = 0;

            HashSet<string> realOptions = new HashSet<string>();
            foreach (string option in options)
            {
                // Options are shown as "index-name", for example "0-Yes" and "1-No", so that names
                // can be told apart. The prefix is stripped again after input.
                realOptions.Add($"{counter++}-{option}");
            }

            var pko = new PromptKeywordOptions("\n" + msg);
            // With AllowNone false, an empty Enter is not taken as an answer.
            pko.AllowNone = false;

            foreach (string option in realOptions)
            {
                pko.Keywords.Add(option);
            }

            var result = ed.GetKeywords(pko);
            outputKeyword = defaultKeyword;

            if (result.Status != PromptStatus.OK) return false;

            outputKeyword = result.StringResult;
            // Removes only the leading digits and "-" that were added above, giving back the
            // caller's original option text.
            outputKeyword = Regex.Replace(outputKeyword, @"^\d+-", "");
            // Returns false if nothing but whitespace remains after the prefix is stripped.
            return !string.IsNullOrWhiteSpace(outputKeyword);
        }

        /// <summary>
        /// Returns true only when the picked entity is a BlockReference whose BlockTableRecord is
        /// an external reference. When it returns false after a pick, id still holds the picked
        /// object.
        /// </summary>
        public static bool TrySelectXREF(string msg, out ObjectId id)
        {
            id = ObjectId.Null;
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + msg);
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return false;

            id = per.ObjectId;

            // The transaction is opened on HostApplicationServices.WorkingDatabase, while the pick
            // comes from the active document's editor.
            using (var tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                try
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) return false;
                    var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null) return false;
                    if (!btr.IsFromExternalReference) return false;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    // Commit runs on every path, including the early returns. Objects are only
                    // opened for reading, so nothing in the drawing changes.
                    tr.Commit();
                }

            }

            return true;

        }
    }
}
