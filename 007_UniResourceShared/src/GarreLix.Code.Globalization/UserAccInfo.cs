/*
 * Serializable data holder: one user string plus a passwords Hashtable that starts empty.
 */
using System;
using System.Collections;

namespace GarreLix.Code.Globalization {
    [Serializable]
    public class UserAccInfo {

        public string user;

        public Hashtable passwords = new Hashtable();

    }


}
