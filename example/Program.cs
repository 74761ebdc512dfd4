// The start: loads the plug-in from this program's folder through the stand-in chainloader, shows the
// title screen, starts a stage with Broly and plays the input lines from a file named as the argument,
// or from standard input.
using System;
using System.IO;
using BrolyExample;

var session = new Session(Console.Out);
session.Start(AppContext.BaseDirectory);
using (var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
    session.Run(input);
