/*
 * Minimal command-line option parser. Callers register options with add_option, each with a short
 * name, a long name, a value type and help text, and then call parse_args. parse_args scans the
 * arguments left to right, stores option values as strings keyed by each option's dest, and
 * appends every other argument to the caller's positional list. On -h/--help or a malformed option
 * it prints the help through display_help and returns an empty dictionary instead of throwing.
 * Options must be registered before parsing, since matching and help output both walk the same
 * list in registration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace optparse
{
    class optparse
    {
        /// <summary>
        /// Options in the order they were added; when parsing, the first one that matches wins.
        /// </summary>
        private List<option> options = new List<option>();
        private string _usage = "";

        /// <summary>
        /// Only boolType takes no value and defaults to "false"; integerType values are validated,
        /// and floatType values are stored unchecked like strings.
        /// </summary>
        public enum optionType { boolType, floatType, integerType, stringType };
        private struct option
        {
            public string optionName;
            public string longOptionName;
            public optionType type;
            public string dest;
            public string help;
            public string metavar;
        };

        public optparse(string usage = "")
        {
            _usage = usage;
        }

        public void display_help()
        {
            Console.Error.WriteLine(_usage);
            Console.Error.WriteLine();
            foreach (option opt in options)
            {
                string optDescription;
                // Bool rows show only the names; other rows show a placeholder, e.g. "  -p PID,
                // --pid=PID".
                if (opt.type == optionType.boolType)
                    optDescription = String.Format("  {0}, {1}", opt.optionName, opt.longOptionName);
                else
                    optDescription = String.Format("  {0} {1}, {2}={1}", opt.optionName, opt.metavar, opt.longOptionName);
                // A row under 30 characters gets its help on the same line at column 31. A longer
                // row, such as "  -s DESCRIPTION, --description=DESCRIPTION" at 43 characters,
                // puts the help on the next line, indented 31 spaces.
                if (optDescription.Length < 30)
                    Console.Error.WriteLine("{0,-30} {1}", optDescription, opt.help);
                else
                {
                    Console.Error.WriteLine("{0}", optDescription);
                    Console.Error.WriteLine("                               {0}", opt.help);
                }
            }
        }

        public void add_option(string option, string longOption, optionType type, string help = "", string dest = "", string metavar = "")
        {
            option opt = new option();
            opt.optionName = option;
            opt.longOptionName = longOption;
            opt.type = type;
            opt.dest = dest;
            opt.help = help;
            opt.metavar = metavar;

            char[] trimChar = { '-' };

            if (metavar == "")
            {
                // Defaults come from the long name without its leading dashes: "--pid" gives
                // metavar "PID" and dest "pid", the key parse_args stores the value under.
                opt.metavar = longOption.TrimStart(trimChar).ToUpper();
            }
            if (dest == "")
            {
                opt.dest = longOption.TrimStart(trimChar);
            }
            options.Add(opt);
        }

        public Dictionary<string, string> parse_args(string[] args, ref List<string> trueArgs)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            Dictionary<string, string> errorResult = new Dictionary<string, string>();

            // Help argument overrides everything else
            foreach (string arg in args)
            {
                // The help check runs before any parsing and matches case-insensitively anywhere
                // in args, even in a value position; the dictionary returned is empty.
                if (arg.ToLower() == "-h" || arg.ToLower() == "--help")
                {
                    display_help();
                    return result;
                }
            }

            // Set up default boolType args to false
            foreach (option opt in options)
            {
                // Every bool option always has an entry, and a repeated bool flag just sets it
                // again instead of counting as a duplicate.
                if (opt.type == optionType.boolType)
                    result.Add(opt.dest, "false");
            }

            // Each pass of the loop removes its first item at the end. A short option with a value
            // removes one more item earlier, so its value is consumed too.
            List<string> workArgs = new List<string>(args);

            while (workArgs.Count > 0)
            {
                bool found = false;
                foreach (option opt in options)
                {
                    // Contains runs first, so Substring only runs when the argument is at least as
                    // long as the name. Together the two tests mean "starts with", so "-pfoo" also
                    // matches -p. Unknown arguments, even ones starting with '-', fall through to
                    // the positional list.
                    if (workArgs[0].Contains(opt.optionName) && workArgs[0].Substring(0, opt.optionName.Length).Contains(opt.optionName))
                    {
                        if (opt.type == optionType.boolType)
                        {
                            result[opt.dest] = "true";
                            found = true;
                            break;
                        }
                        else
                        {
                            if (workArgs.Count >= 2)
                            {
                                // A second occurrence of a valued option is an error.
                                if (result.ContainsKey(opt.dest))
                                {
                                    display_help();
                                    return errorResult;
                                }

                                if (opt.type == optionType.integerType)
                                {
                                    // Hex after 0x is parsed as UInt32 and stored as decimal text,
                                    // so "-v 0x00000010" is stored as "16". Other values must
                                    // parse as Int64 and are stored as typed.
                                    if (workArgs[1].Length >= 2 && workArgs[1].Substring(0, 2).ToLower() == "0x")
                                    {
                                        UInt32 argVal;
                                        try
                                        {
                                            argVal = Convert.ToUInt32(workArgs[1].Substring(2), 16);
                                        }
                                        catch
                                        {
                                            display_help();
                                            return errorResult;
                                        }
                                        result.Add(opt.dest, argVal.ToString());
                                    }
                                    else
                                    {
                                        try
                                        {
                                            Convert.ToInt64(workArgs[1]);
                                        }
                                        catch
                                        {
                                            display_help();
                                            return errorResult;
                                        }
                                        result.Add(opt.dest, workArgs[1]);
                                    }
                                }
                                else
                                {
                                    result.Add(opt.dest, workArgs[1]);
                                }
                                // Drops the option name; the removal at the end of the pass then
                                // drops its value.
                                workArgs.RemoveAt(0);
                                found = true;
                                break;
                            }
                            else
                            {
                                display_help();
                                return errorResult;
                            }
                        }
                    }
                    else if (workArgs[0].Contains(opt.longOptionName) && workArgs[0].Substring(0, opt.longOptionName.Length).Contains(opt.longOptionName))
                    {
                        // The long name is tried only when the short name did not prefix the
                        // argument, and it matches by prefix too.
                        if (opt.type == optionType.boolType)
                        {
                            result[opt.dest] = "true";
                            found = true;
                            break;
                        }

                        // A valued long option needs '=' right after the name, as in "--pid=5";
                        // "--pid 5" or a bare "--pid" is an error. The length test keeps the index
                        // inside the string.
                        if (workArgs[0].Length < opt.longOptionName.Length + 1 || workArgs[0][opt.longOptionName.Length] != '=')
                        {
                            display_help();
                            return errorResult;
                        }
                        else
                        {
                            if (result.ContainsKey(opt.dest))
                            {
                                display_help();
                                return errorResult;
                            }
                            // Everything after '=' is the value; an empty value fails the integer
                            // check.
                            string argText = workArgs[0].Substring(opt.longOptionName.Length + 1);
                            // Integer values are checked and hex is stored as decimal text, as for
                            // short options.
                            if (opt.type == optionType.integerType)
                            {
                                try
                                {
                                    if (argText.Length >= 2 && argText.Substring(0, 2).ToLower() == "0x")
                                        argText = Convert.ToUInt32(argText.Substring(2), 16).ToString();
                                    else
                                        Convert.ToInt64(argText);
                                }
                                catch
                                {
                                    display_help();
                                    return errorResult;
                                }
                            }
                            result.Add(opt.dest, argText);
                            found = true;
                            break;
                        }
                    }
                }
                // Arguments that match no option are positional, and trueArgs is appended to,
                // never cleared.
                if (!found)
                    trueArgs.Add(workArgs[0]);
                workArgs.RemoveAt(0);
            }

            return result;
        }
    }
}
