/*
 * Renders a single view to a PNG in the temp folder with Revit's image export, reads the file back
 * and returns it as base64 in an ExportResult. Revit may not write exactly the requested file
 * name, so when that path is missing the method searches the temp folder for a PNG whose name
 * starts with the generated base name. Failures are reported through Success and Error rather than
 * thrown, and the temp file is removed in every case where it can be found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace SoldaNex
{
    internal static class ViewImageExporter
    {
        /// <summary>
        /// On success only ImageBase64 is set. On failure only Error is set.
        /// </summary>
        public sealed class ExportResult
        {
            public bool Success { get; set; }
            public string ImageBase64 { get; set; }
            public string Error { get; set; }
        }

        public static ExportResult ExportViewToBase64(Document doc, ElementId viewId)
        {
            if (doc == null || viewId == null || viewId == ElementId.InvalidElementId)
            {
                return new ExportResult { Success = false, Error = "Invalid document or view id" };
            }

            // The GUID in the name keeps concurrent exports apart and makes the prefix search
            // below match only this export's output.
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"soldanex_capture_{Guid.NewGuid():N}.png");

            string resolvedPath = null;
            try
            {
                // Both hidden-line/wireframe and shaded file types are set to PNG, so any view
                // style exports as PNG.
                var options = new ImageExportOptions
                {
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_72,
                    PixelSize = 1920,
                    FilePath = tempPath,
                    ExportRange = ExportRange.SetOfViews
                };

                options.SetViewsAndSheets(new List<ElementId> { viewId });

                doc.ExportImage(options);

                if (File.Exists(tempPath))
                {
                    resolvedPath = tempPath;
                }
                else
                {
                    var baseName = Path.GetFileNameWithoutExtension(tempPath);
                    // The first match is taken. Directory.GetFiles does not guarantee an order if
                    // several files match.
                    var siblings = Directory.GetFiles(Path.GetTempPath(), baseName + "*.png");
                    foreach (var sibling in siblings)
                    {
                        resolvedPath = sibling;
                        break;
                    }
                }

                if (resolvedPath == null || !File.Exists(resolvedPath))
                {
                    return new ExportResult { Success = false, Error = "Exported file not found" };
                }

                var bytes = File.ReadAllBytes(resolvedPath);
                return new ExportResult
                {
                    Success = true,
                    ImageBase64 = Convert.ToBase64String(bytes)
                };
            }
            catch (Exception ex)
            {
                return new ExportResult { Success = false, Error = ex.Message };
            }
            finally
            {
                // This runs after the bytes are read or an error occurs. It deletes the file
                // actually found, or the requested path if the search found nothing.
                if (resolvedPath != null)
                {
                    try { File.Delete(resolvedPath); } catch { }
                }
                else if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }
    }
}
