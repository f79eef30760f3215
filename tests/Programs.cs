/*
 * Runs each program as dotnet with the program's .dll from the test output folder, passing
 * arguments one by one and overlaying any given environment variables on the inherited ones.
 * StartServer launches a long-running server and returns once a TCP connection to its port
 * succeeds. Run waits for a short-lived program and hands back its combined output, and Stop ends
 * a server started by StartServer. Standard input, output and error are always redirected, which
 * is why Run closes input and drains both outputs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Tests;

/// <summary>
/// Starts the built programs, each in a working folder of its own.
/// </summary>
static class Programs
{
    public static string NewFolder()
    {
        // Each call makes a new folder with a unique name under the system temporary folder;
        // nothing here deletes it.
        return Directory.CreateTempSubdirectory("backend-tests-").FullName;
    }

    static ProcessStartInfo Info(string program, string workDir, IDictionary<string, string> env, string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        // Looks for the program next to the test assembly, so the programs must be built into the
        // test output folder.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var pair in env ?? new Dictionary<string, string>()) info.Environment[pair.Key] = pair.Value;
        return info;
    }

    /// <summary>
    /// Starts a server and waits until its port answers.
    /// </summary>
    public static Process StartServer(string program, string workDir, int port)
    {
        // The server gets no arguments and no extra environment variables.
        var process = Process.Start(Info(program, workDir, null, []))!;
        // Up to 300 tries 100 ms apart, so about 30 seconds plus connection time before giving up.
        for (var tries = 0; tries < 300; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return process;
            }
            catch (SocketException)
            {
                // A server that has exited will never listen, so its error output is thrown at
                // once instead of waiting out the remaining tries.
                if (process.HasExited) throw new Exception(program + " stopped: " + process.StandardError.ReadToEnd());
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException(program + " did not listen on " + port);
    }

    /// <summary>
    /// Runs a program to its end and returns what it printed.
    /// </summary>
    public static string Run(string program, string workDir, IDictionary<string, string> env, params string[] args)
    {
        using var process = Process.Start(Info(program, workDir, env, args))!;
        // Closing input gives a program that reads it end of stream instead of leaving it waiting.
        process.StandardInput.Close();
        // Error is read in the background while output is read here, so neither pipe can fill up
        // and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120_000)) throw new TimeoutException(program + " " + string.Join(" ", args));
        // Error text follows the output with no separator, so callers search the result as one
        // string.
        return output + error.Result;
    }

    public static void Stop(Process process)
    {
        // The true argument kills the server's child processes too; waiting for exit lets the
        // caller delete its working folder afterwards.
        process.Kill(true);
        process.WaitForExit();
    }
}
