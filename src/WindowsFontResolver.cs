using System;
using System.IO;
using PdfSharpCore.Fonts;

namespace lanberia
{
    /// <summary>Simple font resolver that maps faces to Windows system fonts.</summary>
    public class WindowsFontResolver : IFontResolver
    {
        public string DefaultFontName => "Arial";

        public byte[] GetFont(string faceName)
        {
            // Any face name other than the bold one falls back to regular Arial.
            // The user's font folder: C:\Windows\Fonts on Windows, ~/.fonts on Linux.
            var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.DoNotVerify);
            var fontPath = faceName.ToLower() switch
            {
                "arial"        => Path.Combine(fonts, "arial.ttf"),
                "arial-bold"   => Path.Combine(fonts, "arialbd.ttf"),
                _              => Path.Combine(fonts, "arial.ttf")
            };
            // If the font file is absent, null is returned instead of throwing.
            return File.Exists(fontPath) ? File.ReadAllBytes(fontPath) : null;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Italic is ignored, and every family resolves to Arial; only Arial and Helvetica get
            // the bold face.
            var simpleName = familyName.ToLower() is "arial" or "helvetica"
                ? (isBold ? "Arial-Bold" : "Arial")
                : "Arial";
            return new FontResolverInfo(simpleName);
        }
    }
}
