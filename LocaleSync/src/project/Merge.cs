/*
 * Base for format-specific mergers. Each merger holds the parsed original file and rebuilds that
 * file's text with translated values, keeping its layout. Save walks every file under the original
 * directory, lets the loaded file choose its merger and merges it against the same relative path
 * in the translated directory. It then adds contributors and writes the file into the output
 * directory, reporting which files were created or updated. SavePo instead takes translations
 * already grouped by file reference and writes each merged file into an uncompressed zip archive.
 */
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace LocaleInpector {
    internal abstract class Merge {

        /// <summary>
        /// The original-language file whose lines and keys drive the merge.
        /// </summary>
        protected readonly NameValueFile m_dic;
        protected Merge(NameValueFile dic) {
            m_dic = dic;
        }


        protected abstract string MergeFile(string translatedDir, string file);
        protected abstract string MergeFileEx(Dictionary<string,string> translation, string path);

        /// <summary>
        /// outputDir is passed to File.Create, so it names the archive file. Level 0 stores entries
        /// without compression.
        /// </summary>
        public static Status SavePo(Dictionary<string, Dictionary<string, string>> allFiles, string originalDir, string outputDir) {
            Status _output = new Status();
            XpiList provider = new XpiList(originalDir);
            Stream fs = File.Create(outputDir);
            ZipOutputStream zipStream = new ZipOutputStream(fs);
            zipStream.SetLevel(0);
            for(int i=0; i<provider.Count; i++) {
                string fileref = PoEntry.FormatRef(provider.GetFile(i));
                NameValueFile originalFile = NameValueFile.Load(provider.GetFile(i));
                if(originalFile == null) {
                    _output.Warnings++;
                    continue;
                }
                _output.Files++;

                Merge merger = originalFile.GetMerge();
                Dictionary<string, string> dic;
                allFiles.TryGetValue(fileref, out dic);
                // A file with no translations still gets merged with an empty dictionary, so each
                // key falls back to its original value with a warning.
                if(dic == null) {
                    dic = new Dictionary<string,string>();
                }
                string merged = merger.MergeFileEx(dic, provider.GetFile(i));
                originalFile = originalFile.LoadFrom(string.Empty);
                originalFile.AddToArchive(merged, zipStream, fileref);
                _output.Comparisons++;
            }
            zipStream.Finish();
            zipStream.Close();
            Output.WriteLine(_output.Comparisons + " files have been created.");
            return _output;
        }

        public static Status Save(string originalDir, string translatedDir, string outputDir) {
            Output.OpenH1("Modified Files (Target Directory)");
            Status output = SaveCore(originalDir, translatedDir, outputDir);
            // When no file was created or updated, the open section is cleared before it is
            // closed.
            if(output.Comparisons == 0) Output.Clear();
            Output.Close();
            return output;
        }

        private static Status SaveCore(string originalDir, string translatedDir, string outputDir) {
            Status output = new Status();
            // Paths are relative, so each one is appended to the original, translated and output
            // directories in turn.
            List<string> list = BPIO.GetFileList(originalDir, "*");
            Contributors contrib = new Contributors(Config2.Current.GetPref("contributors"));
            for(int i=0; i<list.Count; i++) {
                string path = list[i];
                // Files NameValueFile cannot load are skipped and counted as warnings, not as
                // Files.
                NameValueFile original = NameValueFile.Load(originalDir+path);
                if(original == null) {
                    Output.WriteWarning("Ignoring file "+path);
                    output.Warnings++;
                    continue;
                }
                output.Files++;


                Merge merger = original.GetMerge();
                string result = merger.MergeFile(translatedDir, path);
                result = contrib.Append(result);

                NameValueFile translated = NameValueFile.LoadTranslated(translatedDir+path);
                NameValueFile target;
                // The target takes its file type from the translated file when one exists,
                // otherwise from the original, and is bound to the output path.
                if(translated != null) target = translated.LoadFrom(outputDir+path);
                else                   target = original.LoadFrom(outputDir+path);

                // SaveTo returns 1 for a new file and 2 for a changed one; any other result is
                // neither counted nor reported.
                switch(target.SaveTo(result)) {
                case 1: output.Comparisons++; Output.WriteLine("Created: "+path); break;
                case 2: output.Comparisons++; Output.WriteLine("Updated: "+path); break;
                }
            }
            return output;
        }

        protected void WriteWarning(string txt) {
            // Warnings are dropped when no settings object exists.
            if(Config2.Current == null) return;
            Output.WriteWarning(txt);
        }
    }
}
