using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace CallaTec.Filter.Core
{
    public static class RegisterSSL
    {
        /// <summary>
        /// Collects every cert8.db under roaming AppData first, then runs certutil once for each
        /// file found.
        /// </summary>
        public static void Register() {
            List<string> list = new List<string>();
            ApplyAllFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cert8.db", (param) => {
                list.Add(param);
            });
            foreach (var item in list) {
                RunCertUtil(item);
            }
        }

        private static void RunCertUtil(string cert8Path ) {
            ProcessWrapper p = new ProcessWrapper();
            var pdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            pdir = Path.Combine(pdir, "nss");
            var path = Path.Combine(pdir, "certutil.exe");
            var cer = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CallaTecFilter\CallaTecFilterCA.cer";
            // If the CA file is absent, no store is touched.
            if (File.Exists(cer)) {
                p.Start(path,
                @"-A -t ""TCu"" -i """ + cer + @""" -n CallaTecFilterCA -d """ + Path.GetDirectoryName(cert8Path) + @"""",
                pdir
                );
            }
        }

        private static void ApplyAllFiles(string folder, string searchFilePattren, Action<string> fileAction) {
            foreach (var file in Directory.GetFiles(folder, searchFilePattren)) {
                fileAction(file);
            }
            // A subdirectory that throws is skipped, so one unreadable folder does not end the
            // search. Errors in the top folder itself still propagate.
            foreach (var subDir in Directory.GetDirectories(folder)) {
                try {
                    ApplyAllFiles(subDir, searchFilePattren, fileAction);
                } catch {
                    // ignore
                }
            }
        }
    }
}
