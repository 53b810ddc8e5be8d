using System;

namespace ValleMex.Scanner
{
    // This class represents the xml install instructions and provides some helper methods

    public class DriverInstructions
    {
        // Read-only

        public readonly int Count;

        // Currently used read/write fields for each instruction

        // Are they comments, special or commands?

        public ActionEnum Action;

        // Command to execute

        public String Command;

        // Command parameters

        public String Param;

        // Constructor initializing the read-only Count field

        public DriverInstructions(int count)
        {
            // default initialization

            Command = String.Empty;
            // Command and Param start empty rather than null so ToString can call ToString on
            // them. Action keeps its default, Comment.
            Param = String.Empty;

            // Count can be set only here and is fixed afterwards.
            Count = count;
        }

        // Providing an overload for the "ToString" method

        public override String ToString()
        {
            // Doubled braces are literal, so Action Command, Command "copy" and Param "a b" print
            // as {Command}{copy}{a b}. A Command or Param later set to null makes this throw.
            return String.Format("{{{0}}}{{{1}}}{{{2}}}", Action, Command.ToString(), Param.ToString());
        }

        // To represent Comment, special and command tags

        public enum ActionEnum
        {
            // Comment tag

            Comment = 0,
            
            // Special/Custom tag

            Special = 1,

            // Command tag

            Command = 2
        }
    }
}
