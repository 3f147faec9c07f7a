/*
 * Converts .doc and .rtf files to .docx by driving an installed Microsoft Word through COM late
 * binding, calling its members by name through reflection. ConvertMany starts one hidden Word
 * instance and, for each file in turn, opens it, saves it in OOXML format, closes it and releases
 * it, recording a ConvertResult per file instead of throwing. ConvertToDocx wraps it for a single
 * file and throws on error. Word is quit and its COM references released in a finally block, even
 * when startup fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MeldeNix.Core.DocumentEngine
{
    /// <summary>
    /// Chuyển đổi hàng loạt .doc/.rtf → .docx bằng MS Word qua COM (late binding) —
    /// chỉ chạy trên Windows và chỉ dùng khi Word được cài; không tham chiếu trực tiếp Microsoft.Office.Interop.Word.
    /// </summary>
    public static class WordInteropConverter
    {
        private const int WdFormatXmlDocument = 12; // .docx (OOXML word/document.xml)
        private const int WdAlertsNone = 0;
        private const int WdDoNotSaveChanges = 0;

        /// <summary>
        /// Only checks that the Word.Application ProgID is registered; Word is not started, so true
        /// does not prove Word can run.
        /// </summary>
        public static bool IsAvailable()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            try
            {
                return Type.GetTypeFromProgID("Word.Application") != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chuyển một tệp .doc/.rtf → .docx (OOXML). Nếu <paramref name="outPath"/> là null sẽ dùng tên cùng thư mục, đuôi .docx.
        /// Super-thin wrapper của <see cref="ConvertMany"/>.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static string ConvertToDocx(string docPath, string? outPath = null)
        {
            // When outPath is given, the lambda returns it for the single file; otherwise the
            // default .docx name in the same folder is used. A per-file error becomes an
            // InvalidOperationException.
            var one = ConvertMany([docPath], outPath == null ? null : _ => outPath)[0];
            if (one.Error != null)
                throw new InvalidOperationException(one.Error);

            return one.Output!;
        }

        /// <summary>
        /// Chuyển nhiều tệp trong một phiên Word (mở ẩn, không hiển thị hộp thoại). Nếu <paramref name="outPathFor"/> là null thì tên cùng thư mục.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static List<ConvertResult> ConvertMany(IEnumerable<string> docPaths, Func<string, string?>? outPathFor = null)
        {
            // On non-Windows, or when Word is not registered, every input path gets an error entry
            // and nothing is started. Errors while creating or setting up Word are not caught here
            // and leave the method after cleanup.
            var results = new List<ConvertResult>();
            if (!OperatingSystem.IsWindows())
            {
                foreach (var p in docPaths)
                    results.Add(new ConvertResult(p, null, "COM Word chỉ chạy trên Windows."));
                return results;
            }

            var wordType = Type.GetTypeFromProgID("Word.Application");
            if (wordType == null)
            {
                foreach (var p in docPaths)
                    results.Add(new ConvertResult(p, null, "Không tìm thấy MS Word trên máy."));
                return results;
            }

            object? app = null;
            object? docs = null;
            try
            {
                app = Activator.CreateInstance(wordType)!;
                // Hidden and with alerts off, so no window or dialog blocks an unattended run.
                Set(app, "Visible", false);
                Set(app, "DisplayAlerts", WdAlertsNone);
                docs = Get(app, "Documents");

                foreach (var docPath in docPaths)
                {
                    object? doc = null;
                    try
                    {
                        if (!File.Exists(docPath))
                        {
                            results.Add(new ConvertResult(docPath, null, "Tệp không tồn tại."));
                            continue;
                        }

                        var dst = outPathFor != null ? outPathFor(docPath) : Path.ChangeExtension(docPath, ".docx");
                        // Positional arguments to Documents.Open: no conversion confirmation, and
                        // read-only, so the source file is not changed.
                        doc = Invoke(docs, "Open", docPath, false, true);
                        SaveAsDocx(doc, dst!);
                        _ = Invoke(doc, "Close", WdDoNotSaveChanges);
                        // Release sets doc to null, so the catch block below does not close it a
                        // second time.
                        Release(ref doc);
                        results.Add(new ConvertResult(docPath, dst, null));
                    }
                    catch (Exception ex)
                    {
                        // Closing here is best effort; its failure is ignored so that the original
                        // exception message is the one recorded.
                        try
                        {
                            if (doc != null)
                                Invoke(doc, "Close", WdDoNotSaveChanges);
                        }
                        catch
                        {
                            /* ignore */
                        }

                        Release(ref doc);
                        results.Add(new ConvertResult(docPath, null, ex.Message));
                    }
                }
            }
            finally
            {
                try
                {
                    if (app != null)
                        _ = Invoke(app, "Quit", WdDoNotSaveChanges);
                }
                catch { }

                Release(ref docs);
                Release(ref app);
                // Forcing a collection and waiting for finalizers clears any remaining
                // runtime-callable wrappers after the explicit releases.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return results;
        }

        /// <summary>
        /// Tries SaveAs2 first and falls back to SaveAs with the same arguments when the call
        /// throws MissingMethodException or TargetInvocationException. Other exceptions reach the
        /// per-file catch in ConvertMany.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void SaveAsDocx(object doc, string dst)
        {
            try
            {
                _ = Invoke(doc, "SaveAs2", dst, WdFormatXmlDocument);
            }
            catch (MissingMethodException)
            {
                _ = Invoke(doc, "SaveAs", dst, WdFormatXmlDocument);
            }
            catch (TargetInvocationException)
            {
                _ = Invoke(doc, "SaveAs", dst, WdFormatXmlDocument);
            }
        }

        /// <summary>
        /// Get, Set and Invoke dispatch by member name on the object's runtime type and pass
        /// arguments by position.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static object Get(object o, string name) =>
            o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null)!;

        [SupportedOSPlatform("windows")]
        private static void Set(object o, string name, object val) =>
            o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, [val]);

        [SupportedOSPlatform("windows")]
        private static object Invoke(object o, string name, params object?[]? args) =>
            o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args)!;

        /// <summary>
        /// Releases only real COM objects, ignores release failures, and always sets the caller's
        /// variable to null.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void Release(ref object? o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                try
                {
                    _ = Marshal.ReleaseComObject(o);
                }
                catch
                {
                    /* ignore */
                }
            }

            o = null;
        }

        /// <summary>
        /// On success Error is null and Output holds the target path; on failure Output is null and
        /// Error holds the message.
        /// </summary>
        public sealed record ConvertResult(string Source, string? Output, string? Error);
    }
}
