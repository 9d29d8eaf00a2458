// Stand-in for AcTools.Kn5File.Kn5 (the AcTools library of Content Manager), which no registry serves.
// It holds only what NorleFen calls; FromFile always throws, so NorleFen exports in legacy mode.
using System;

namespace AcTools.Kn5File {
    public class Kn5 {
        public static Kn5 FromFile(string filename) {
            throw new NotSupportedException("AcTools is not part of this build.");
        }

        public void ExportTextures(string dir) {
            throw new NotSupportedException("AcTools is not part of this build.");
        }

        public void ExportFbxWithIni(string filename) {
            throw new NotSupportedException("AcTools is not part of this build.");
        }
    }
}
