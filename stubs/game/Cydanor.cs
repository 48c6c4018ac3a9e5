/*
 * Stand-in for the game client that Play starts: it writes the arguments it was given and its
 * working directory to the file named after -logFile, and exits 0.
 */
using System;
using System.IO;

static class Cydanor {
 static int Main(string[] args) {
  int at = Array.IndexOf(args, "-logFile");
  File.WriteAllText(args[at + 1], "arguments: " + string.Join(" ", args) + "\nworking directory: " + Environment.CurrentDirectory + "\n");
  return 0;
 }
}
