/*
 * Converts between .doc and .docx by starting a hidden Microsoft Word through its COM ProgID and
 * calling it by reflection. Both public methods only pick a SaveAs2 format code and hand off to
 * Convert. Convert opens the input read-only, saves it in that format, closes it and reports
 * whether the output file exists. Every exception, and every call off Windows, gives false, and
 * Word is quit and its COM objects released in every case.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using TorsaLio.Io;

namespace TorsaLio.Platform;

/// <summary>
/// Converts .doc to and from .docx through an installed copy of Microsoft Word
/// (Windows only), for the case where one is present. Late-bound so this program
/// does not need the Office automation assemblies to build or to run without
/// Word installed.
/// </summary>
public sealed class WordInterop : IDocConverter
{
    // Word's SaveAs2 format codes.
    private const int WdFormatDocument97 = 0;
    private const int WdFormatXmlDocument = 12; // .docx
    private const int WdDoNotSaveChanges = 0;

    public bool IsAvailable
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            // Only checks that the Word.Application ProgID is registered; Word is not started
            // here, so Convert can still fail and return false.
            try { return Type.GetTypeFromProgID("Word.Application") is not null; }
            catch { return false; }
        }
    }

    public bool DocToDocx(string docPath, string docxPath) => Convert(docPath, docxPath, WdFormatXmlDocument);

    public bool DocxToDoc(string docxPath, string docPath) => Convert(docxPath, docPath, WdFormatDocument97);

    private static bool Convert(string input, string output, int format)
    {
        if (!OperatingSystem.IsWindows()) return false;
        object? app = null, documents = null, document = null;
        try
        {
            var appType = Type.GetTypeFromProgID("Word.Application");
            if (appType is null) return false;
            // Each call starts its own Word instance, which the finally block quits whether or not
            // the conversion got through.
            app = Activator.CreateInstance(appType);
            if (app is null) return false;
            appType.InvokeMember("Visible", BindingFlags.SetProperty, null, app, new object[] { false });
            appType.InvokeMember("DisplayAlerts", BindingFlags.SetProperty, null, app, new object[] { WdDoNotSaveChanges });
            documents = appType.InvokeMember("Documents", BindingFlags.GetProperty, null, app, null)!;
            var docType = documents.GetType();
            document = docType.InvokeMember("Open", BindingFlags.InvokeMethod, null, documents,
                new object[] { Path.GetFullPath(input), false, true })!; // FileName, ConfirmConversions, ReadOnly
            var fileType = document.GetType();
            fileType.InvokeMember("SaveAs2", BindingFlags.InvokeMethod, null, document,
                new object[] { Path.GetFullPath(output), format });
            fileType.InvokeMember("Close", BindingFlags.InvokeMethod, null, document, new object[] { WdDoNotSaveChanges });
            // Success is read from the disk: true whenever a file is at output once Word has saved
            // and closed the document.
            return File.Exists(output);
        }
        catch { return false; }
        finally
        {
            try { app?.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, app, new object[] { WdDoNotSaveChanges }); }
            catch { }
            // Released in reverse order of acquisition, the document before the Documents
            // collection before the application, after Quit has been sent.
            foreach (var com in new[] { document, documents, app })
                if (com is not null && Marshal.IsComObject(com)) Marshal.ReleaseComObject(com);
        }
    }
}
