// Plays the plug-in from lines on standard input; see the README for the format
using System;
using GorillaCompany.Example;

Host host = new Host();
string line;
while ((line = Console.ReadLine()) != null)
	host.Execute(line);
