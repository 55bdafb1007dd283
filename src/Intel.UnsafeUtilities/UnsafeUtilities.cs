/*
 * Compares two byte arrays by pinning both and reading four bytes at a time, then any leftover
 * tail bytes singly; arrays of different lengths compare unequal.
 */
using System.Diagnostics.CodeAnalysis;

namespace Intel.UnsafeUtilities
{
    public static class UnsafeUtilities
    {
		    public unsafe static bool CompareByteArray(byte[] ba1, byte[] ba2)
        {
	        if (ba1.Length != ba2.Length) return false;
	        fixed (byte* p_ter_arr = ba1)
	            fixed (byte* new_arr = ba2) {
		            int* t1 = (int*) p_ter_arr;
		            int* t2 = (int*) new_arr;

		            for (int i = 0; i < ba1.Length/4; i++) {
			            if (t2[i] != t1[i]) {
				            return false;
			            }
		            }
		            
		            // For length 10, the int loop covers bytes 0-7 and this loop checks bytes 8
		            // and 9.
		            for (int j = (ba1.Length/4)*4; j < ba1.Length; j++) {
			            if (p_ter_arr[j] != new_arr[j]) {
				            return false;
			            }
		            }

		            return true;
	            }
        }
    }
}
