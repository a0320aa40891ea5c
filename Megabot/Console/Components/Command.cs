using System;
using System.Reflection;

namespace Megabot.Console.Components
{
    /// <summary>
    /// A command is run as "library.name" or by its Subname. A Function runs Method or Action; a
    /// Property shows Property's value on Value and, given text, sets it (through Action when one
    /// is given).
    /// </summary>
    public class Command
    {
        public enum Executions { Anytime, LoggedIn, LoggedOut }
        public enum Priorities { Normal, Admin, Developer, Disabled }
        public enum Types { Function, Property }

        public Command(string library, string name, string subname, Action action)
        {
            FullName = library + "." + name;
            Subname = subname;
            Action = action;
        }

        public string FullName { get; }
        public string Subname { get; }
        public Action Action { get; }
        public MethodInfo Method { get; set; }
        public Priorities Priority { get; set; }
        public Executions Execution { get; set; }
        public Types Type { get; set; }
        public object Value { get; set; }
        public PropertyInfo Property { get; set; }
        public Type CommandType { get; set; }
        public string Help { get; set; }
    }
}
