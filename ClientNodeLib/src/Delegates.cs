/*
 * Declares the callback signatures through which a client node reports a changed string value and
 * a batch's start, resource downloads, command steps and completion.
 */
using System;
using CommonLib.LogicObjects;

namespace ClientNodeLib
{
    public delegate void UpdateStringEvent(string value);

    public delegate void BatchJobCompleteEvent(ResultInfo result);

    public delegate void BatchJobStartEvent(Guid batchId);

    public delegate void BatchJobDownloadResource(Guid batchId, string path);

    public delegate void BatchJobCommandStep(Guid batchId, string command, string arguments);
}
