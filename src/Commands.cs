/*
 * Defines the TEST command, which opens a block selection prompt offering five keywords and echoes
 * any keyword the user types to the command line through a handler.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using System.Collections.Generic;

namespace User_Functions
{
    public class Commands
    {
        [CommandMethod("TEST")]
        public void cmd_test()
        {
            HashSet<string> kws = new HashSet<string>();
            kws.Add("Pattern");
            kws.Add("ResetPattern");
            kws.Add("FirstValue");
            kws.Add("SecondValue");
            kws.Add("BlockPath");

            // Each keyword is shown with an index prefix such as "0-Pattern", but handlekw
            // receives the text the user entered.
            bool success = User_Handler.TrySelectEntities("Please Select Blocks to Flip", kws, handlekw, out ObjectId[] ids);


        }

        public void handlekw(string kw)
        {
            User_Handler.WriteLine(kw);
        }
    }
}
