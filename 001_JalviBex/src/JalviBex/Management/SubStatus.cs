/*
 * Plain value struct of three int fields and one UInt64 field.
 */
using System;

namespace JalviBex.Management {
	public struct SubStatus {
	    public int err;
	    public int st;
	    public int en;
	    public UInt64 dt;
	};
}
