/*
 * Shares cancel, done, status, progress and log lines between an operation thread and a progress
 * window. Log locks the queue, and Check turns a cancel request into OperationCanceledException.
 */
using System;
using System.Collections.Generic;

namespace ArchivePro;

// Contexte partagé entre le thread d'opération et la fenêtre de progression.
public class OpCtx
{
    public volatile bool Cancel, Done;
    public volatile string Status = "";
    public double Progress = -1;            // -1 = indéterminé
    public readonly Queue<string> Logs = new();
    public Exception Error;

    public void Log(string s)
    {
        lock (Logs) Logs.Enqueue(s);
    }

    public void Check()
    {
        if (Cancel) throw new OperationCanceledException();
    }
}

public class PasswordException : Exception
{
    public PasswordException() : base(Lang.T("Mot de passe requis ou incorrect.")) { }
}
