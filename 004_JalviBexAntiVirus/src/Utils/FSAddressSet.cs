/*
 * Keeps a set of IPv4 address patterns under a lock and tests addresses against it. Parse replaces
 * the whole set from a space- or comma-separated list. Each entry is four dotted octets, each a
 * number, a low-high range or an asterisk, with an optional /prefix or /dotted mask. makeElement
 * and its tokenizer turn each entry into lower and upper bounds per octet, packed with the first
 * octet in the low byte. Contains matches an address when every octet lies within one element's
 * bounds for that octet. A ReaderWriterLock lets lookups run together while Parse holds exclusive
 * access.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Net;

namespace JalviBex.AntiVirus.Utils {
	public class FSAddressSet {

		private struct aElement {
			public uint address;
			public uint upper_range;
		}

		private enum TokType {
			TOK_EOL=0,
			TOK_DOT,
			TOK_ASTERISK,
			TOK_HYPHEN,
			TOK_NUMBER,
			TOK_UNKNOWN
		};

		/// <summary>
		/// AON expects a number or asterisk to open an octet. HOD follows a number and expects a
		/// hyphen or a dot. NUM follows a hyphen and expects the upper number. DOT follows a
		/// complete octet and expects a dot. ERR ends parsing.
		/// </summary>
		private enum TokState {
			AON=0,
			HOD,
			NUM,
			DOT,
			ERR
		}

		private ReaderWriterLock m_lock;
		/// <summary>
		/// The key is the address shifted into the upper 32 bits, OR'ed with upper_range, so the
		/// same pattern written twice yields one entry.
		/// </summary>
		private Dictionary<ulong, aElement> m_set;

		public FSAddressSet()
		{
			m_lock = new ReaderWriterLock();
			m_set = new Dictionary<ulong, aElement>();
		}

		/// <summary>
		/// Returns false for null or empty text, text that isn't an address, addresses not 4 bytes
		/// long such as IPv6, an empty set, or any exception. Otherwise it returns true at the
		/// first element that bounds every octet.
		/// </summary>
		public bool Contains( string addr )
		{
			bool b = false;
			if ( string.IsNullOrEmpty( addr ) )
				return false;

			try
			{
				m_lock.AcquireReaderLock( -1 );
				IPAddress ipa;
				if ( IPAddress.TryParse( addr, out ipa ) && ipa != null )
				{
					byte[] bytes = ipa.GetAddressBytes();
					int len = bytes.Length;
					if ( len == 4 )
					{
						uint byteIdx;
						uint lower;
						uint upper;

						foreach ( aElement e in m_set.Values )
						{
							lower = e.address;
							upper = e.upper_range;

							b = true;
							byteIdx = 0;
							while ( byteIdx < len )
							{
								if ( bytes[byteIdx] < (byte)lower || bytes[byteIdx] > (byte)upper )
								{
									b = false;
									break;
								}
								++byteIdx;
								lower = lower >> 8;
								upper = upper >> 8;
							}

							if ( b == true )
								break;
						}
					}
				}
			}
			catch ( Exception )
			{
				b = false;
			}
			finally
			{
				m_lock.ReleaseReaderLock();
			}

			return b;
		}

		/// <summary>
		/// The set is cleared first, so null or empty input leaves it empty. Entries that
		/// makeElement rejects are skipped without any report.
		/// </summary>
		public void Parse( string alist )
		{
			try
			{
				m_lock.AcquireWriterLock( -1 );
				m_set.Clear();
				string s;
				aElement addr;
				addr.address = 0;
				addr.upper_range = 0;
				ulong record;

				if ( !string.IsNullOrEmpty( alist ) )
				{
					alist = alist.ToUpper().Trim();
					char[] seps = { ' ', ',' };
					string[] alists = alist.Split( seps );
					foreach ( string cleanup in alists )
					{
						if ( !string.IsNullOrEmpty( cleanup ) )
						{
							s = cleanup.Trim();
							if ( !string.IsNullOrEmpty( s ) && makeElement( s, out addr ) )
							{
								record = ( (ulong)addr.address << 32 ) | addr.upper_range;
								if ( !m_set.ContainsKey( record ) )
								{
									m_set.Add( record, addr );
								}
							}
						}
					}
				}

				// 127... never allow
				if ( makeElement( "127.0.0.1", out addr ) )
				{
					record = ( (ulong)addr.address << 32 ) | addr.upper_range;
					if ( m_set.ContainsKey( record ) )
					{
						m_set.Remove( record );
					}
				}
			}
			catch ( Exception e )
			{
				// An exception keeps the entries added before it, and the lock is still released
				// below.
				FSTrace.Trace( FSTrace.SEVR_ERR, "Exception at FSAddressSet:Parse() : {0}", e.Message );
			}
			finally
			{
				m_lock.ReleaseWriterLock();
			}
		}

		public void dump( string name )
		{
			if ( !FSTrace.bTraceEnabled )
				return;

			try
			{
				m_lock.AcquireReaderLock( -1 );

				FSTrace.Trace( FSTrace.SEVR_INFO, "'{0}' address list has {1} element(s) :", name, m_set.Count );

				StringBuilder hub;
				uint   byte_idx;
				uint   acc;
				foreach ( aElement e in m_set.Values )
				{
					hub = new StringBuilder( 256, 256 );
					acc = e.address;
					for ( byte_idx = 0; byte_idx < 4; ++byte_idx )
					{
						if ( byte_idx > 0 )
						{
							hub.Append('.');
						}
						hub.Append( (byte)acc );
						acc = acc >> 8;
					}
					if ( e.address != e.upper_range )
					{
						acc = e.upper_range;
						hub.Append( " -> " );
						for ( byte_idx = 0; byte_idx < 4; ++byte_idx )
						{
							if ( byte_idx > 0 )
							{
								hub.Append('.');
							}
							hub.Append( (byte)acc );
							acc = acc >> 8;
						}
					}
					FSTrace.WriteLine( hub.ToString() );
				}
			}
			catch ( Exception )
			{
			}
			finally
			{
				m_lock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Packs abytes[0] into the low byte and abytes[3] into the high byte, the inverse of
		/// GetBytesFromAddress. Null or short input gives 0.
		/// </summary>
		private uint GetAddressFromBytes( ref byte[] abytes )
		{
			if ( abytes == null || abytes.Length < 4 )
				return 0;

			return (uint)abytes[3] << 24 | (uint)abytes[2] << 16 | (uint)abytes[1] << 8 | (uint)abytes[0];
		}

		private void GetBytesFromAddress( uint addr, ref byte[] abytes )
		{
			if ( abytes == null || abytes.Length < 4 )
			{
				return;
			}

			abytes[0] = (byte)( addr & 0x000000ff );
			abytes[1] = (byte)( ( addr >> 8 ) & 0x000000ff );
			abytes[2] = (byte)( ( addr >> 16 ) & 0x000000ff );
			abytes[3] = (byte)( ( addr >> 24 ) & 0x000000ff );
		}

		private byte[] GetBytesFromAddress( uint addr )
		{
			byte[] bytes = new byte[4];
			GetBytesFromAddress( addr, ref bytes );
			return bytes;
		}

		/// <summary>
		/// Reverses four bytes in place and leaves shorter arrays untouched.
		/// </summary>
		private void GetReversedAddressBytes( ref byte[] abytes )
		{
			if ( abytes == null || abytes.Length < 4 )
			{
				return;
			}

			byte b = abytes[0];
			abytes[0] = abytes[3];
			abytes[3] = b;

			b = abytes[1];
			abytes[1] = abytes[2];
			abytes[2] = b;
		}


		/// <summary>
		/// Returns false, with both bounds zero, unless addr is exactly four octets with an
		/// optional mask after '/'. Any exception, such as a non-numeric prefix length, is traced
		/// and also gives false.
		/// </summary>
		private bool makeElement( string addr, out aElement result )
		{
			result.address = 0;
			result.upper_range = 0;

			if ( string.IsNullOrEmpty( addr ) )
			{
				return false;
			}

			int i, slash;

			try
			{
				string addr_p, mask_p;

				if ( ( slash = addr.IndexOf('/') ) >= 0 )
				{
					// netmask
					addr_p = addr.Substring( 0, slash );
					mask_p = addr.Substring( slash + 1 );
				}
				else
				{
					// raw address
					addr_p = addr;
					mask_p = "";
				}

				addr_p = addr_p.Trim();
				mask_p = mask_p.Trim();

				if ( string.IsNullOrEmpty( addr_p ) )
				{
					return false;
				}

				byte[] mask_bytes = new byte[4];
				bool   mask_defined = false;

				for ( i = 0; i < mask_bytes.Length; ++i )
					mask_bytes[i] = 0xff;

				bool use_IPAddress = true;

				if ( ! string.IsNullOrEmpty( mask_p ) )
				{
					mask_defined = true;

					if ( ( slash = mask_p.IndexOf('.') ) < 0 )
					{
						// 1..32
						int m_dec = Int32.Parse( mask_p );
						// The prefix length must be 1 to 32, so /0 is rejected.
						if ( m_dec < 1 || m_dec > 32 )
							return false;

						uint m_hex = 0xffffffff;

						// The shift brings zeros in from the right, so /20 gives 0xFFFFF000. The
						// byte split yields the low byte first, and reversing puts the first
						// octet's mask in mask_bytes[0], giving 255.255.240.0.
						m_hex <<= 32-m_dec;

						GetBytesFromAddress( m_hex, ref mask_bytes );
						GetReversedAddressBytes( ref mask_bytes );
					}
					else
					{
						// The loop starts at the first dot and steps once for each further dot, so
						// '255.255' counts 1 and '255.255.' counts 2.
						int dot_count = 0;
						for ( dot_count = 0; slash >= 0; ++dot_count )
						{
							slash = mask_p.IndexOf( '.', slash + 1 );
						}

						switch ( dot_count )
						{
							case 1:
								mask_p += mask_p.EndsWith(".") ? "0.0.0" : ".0.0";
								break;
							case 2:
								mask_p += mask_p.EndsWith(".") ? "0.0" : ".0";
								break;
							case 3:
								if ( mask_p.EndsWith(".") )
									mask_p += "0";
								break;
							default:
								break;
						}

						IPAddress l_ipa = null;
						// A mask that doesn't parse as an address makes the whole entry fail.
						use_IPAddress = IPAddress.TryParse( mask_p, out l_ipa );
						if ( use_IPAddress )
						{
							mask_bytes = l_ipa.GetAddressBytes();
						}
					}

					if ( ! use_IPAddress )
					{
						return false;
					}
				}

				int sz;
				TokState st    = TokState.AON;
				TokType  tok   = TokType.TOK_UNKNOWN;
				uint     octets = 0;
				uint     tok_cnt = 0;
				uint     val_ = 0;

				// Index 2k holds octet k's lower bound and 2k+1 its upper bound, so 1.2-5.*.9
				// fills 1,1,2,5,0,255,9,9.
				byte[] addr_bytes = new byte[8];

				for ( i = 0; i < addr_bytes.Length; ++i )
					addr_bytes[i] = 0;

				sz = 0;
				octets = 0;
				// The loop stops after four dots, on an error, or at the end of the text. Only the
				// end-of-text exit can succeed.
				while ( octets < 4 && st != TokState.ERR )
				{
					tok = readNextAddrToken( addr_p, ref sz, out val_ );
					if ( tok == TokType.TOK_EOL )
					{
						// An even tok_cnt means the octet was a single number with only its lower
						// slot written, so that value is copied to the upper slot.
						if ( tok_cnt % 2 == 0 )
						{
							tok_cnt = octets * 2 + 1;
							addr_bytes[tok_cnt] = addr_bytes[tok_cnt-1];
						}
						break;
					}

					switch ( tok )
					{
						case TokType.TOK_DOT:
							++octets;
							// A dot that closes a single-number octet copies its value into that
							// octet's upper slot. Ranges and asterisks have already left tok_cnt
							// odd.
							if ( tok_cnt % 2 == 0 )
							{
								tok_cnt = octets * 2 - 1;
								addr_bytes[tok_cnt] = addr_bytes[tok_cnt-1];
							}
							break;
						case TokType.TOK_NUMBER:
							// A number goes to the octet's lower slot, or to its upper slot after
							// a hyphen. A value over 255 or a slot past the eighth fails the
							// entry.
							tok_cnt = octets * 2;
							if ( st == TokState.NUM )
								++tok_cnt;
							if ( tok_cnt >= 8 || val_ > 0xff )
							{
								st = TokState.ERR;
								break;
							}
							addr_bytes[tok_cnt] = (byte)val_;
							break;
						case TokType.TOK_ASTERISK:
							tok_cnt = octets * 2;
							addr_bytes[tok_cnt] = 0;
							tok_cnt++;
							addr_bytes[tok_cnt] = 0xFF;
							break;
						default:
							break;
					}

					switch ( st )
					{
						case TokState.AON:
							// states TokState.AON -> TokState.HOD, TokState.DOT
							switch ( tok )
							{
								case TokType.TOK_NUMBER:
									st = TokState.HOD;
									break;
								case TokType.TOK_ASTERISK:
									st = TokState.DOT;
									break;
								default:
									st = TokState.ERR;
									break;
							}
							break;
						case TokState.NUM:
							// states TokState.NUM -> TokState.DOT
							switch ( tok )
							{
								case TokType.TOK_NUMBER:
									st = TokState.DOT;
									break;
								default:
									st = TokState.ERR;
									break;
							}
							break;
						case TokState.HOD:
							// states TokState.HOD -> TokState.NUM, TokState.AON
							switch ( tok )
							{
								case TokType.TOK_HYPHEN:
									st = TokState.NUM;
									break;
								case TokType.TOK_DOT:
									st = TokState.AON;
									break;
								default:
									st = TokState.ERR;
									break;
							}
							break;
						case TokState.DOT:
							// states TokState.AON, TokState.ERR
							switch ( tok )
							{
								case TokType.TOK_DOT:
									st = TokState.AON;
									break;
								default:
									st = TokState.ERR;
									break;
							}
							break;
						default:
							st = TokState.ERR;
							break;
					}
				}

				if ( tok == TokType.TOK_EOL )
				{
					if ( st == TokState.HOD || st == TokState.DOT )
					{
						if ( octets == 3 )
						{
							// there are 8 bytes in array addr_bytes
							int idx = 0;
							byte tmp_b;
							for ( idx = 0; idx < 8; idx += 2 )
							{
								if ( (tmp_b = addr_bytes[idx]) > addr_bytes[idx+1] )
								{
									addr_bytes[idx] = addr_bytes[idx+1];
									addr_bytes[idx+1] = tmp_b;
								}
								tmp_b = mask_bytes[ ( idx >> 1 ) ];
								if ( mask_defined && tmp_b != 0xff )
								{
									addr_bytes[idx] &= tmp_b;
									addr_bytes[idx+1] |= (byte)( 0xff - tmp_b );
								}
							}
							// compose addresses
							mask_bytes[0] = addr_bytes[ 0];
							mask_bytes[1] = addr_bytes[ 2];
							mask_bytes[2] = addr_bytes[ 4];
							mask_bytes[3] = addr_bytes[ 6];
							result.address = GetAddressFromBytes( ref mask_bytes );

							mask_bytes[0] = addr_bytes[ 1];
							mask_bytes[1] = addr_bytes[ 3];
							mask_bytes[2] = addr_bytes[ 5];
							mask_bytes[3] = addr_bytes[ 7];
							result.upper_range = GetAddressFromBytes( ref mask_bytes );

							// TRUE
							return true;
						}
					}
				}
			}
			catch ( Exception e )
			{
				FSTrace.Trace( FSTrace.SEVR_ERR, "Exception at FSAddressSet:makeElement('{0}') : {1}", addr, e.Message );
			}

			// FALSE
			return false;
		}

		/// <summary>
		/// Reads one token at pos and moves past it. A run of digits becomes a decimal value, and
		/// '.', '*' and '-' map to their tokens. The end of the text or a NUL char gives TOK_EOL
		/// without advancing. Any other char gives TOK_UNKNOWN, which every parser state turns into
		/// ERR.
		/// </summary>
		private TokType readNextAddrToken( string sz, ref int pos, out uint tokvalue )
		{
			TokType ret = TokType.TOK_UNKNOWN;

			int sz_len = sz.Length;
			tokvalue = 0u;

			if ( pos >= sz_len )
			{
				ret = TokType.TOK_EOL;
			}
			else if ( Char.IsDigit( sz, pos ) )
			{
				ret = TokType.TOK_NUMBER;
				tokvalue = (uint)(sz[pos++] - '0');
				while ( pos < sz_len && Char.IsDigit( sz, pos ) )
					tokvalue = tokvalue * 10 + (uint)(sz[pos++] - '0');
			}
			else
			{
				switch ( sz[pos] )
				{
					case '.':
						ret = TokType.TOK_DOT;
						break;
					case '*':
						ret = TokType.TOK_ASTERISK;
						break;
					case '-':
						ret = TokType.TOK_HYPHEN;
						break;
					case '\0':
						ret = TokType.TOK_EOL;
						break;
					default:
						ret = TokType.TOK_UNKNOWN;
						break;
				}
				if ( ret != TokType.TOK_EOL )
				{
					++pos;
				}
			}

			return ret;
		}

	}
}
