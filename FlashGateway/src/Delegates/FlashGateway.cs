/*
 * Gates and dispatches remote gateway calls. LicenseFilter fixes its state when it is built, from
 * a registry value and the gateway settings, and once an evaluation period has run out it rejects
 * every caller except loopback and one configured host. ServiceFilter passes each call to
 * ServiceCommander, which picks an adapter (an ASP page, a web service built from WSDL, or a class
 * in a bin assembly), caches that choice per target URI and argument types, and writes the result
 * or an ErrorObject into the current response body. Decoder and FR1Decoder turn a 24-character
 * serial into a ProductInfo by checking its layout, number ranges and a four-digit checksum, then
 * map its prefix letters and license code onto edition, platform, CPU count and flags.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using System.Resources;
using System.Threading;
using Microsoft.Win32;
using FlashGateway.Action;
using FlashGateway.IO;
using FlashGateway;

namespace FlashGateway.Delegates
{
	/// <summary>
	/// All of its state is set in the constructor, and preInvoke only reads it, so license and
	/// settings changes take effect only when a new filter is built.
	/// </summary>
	public class LicenseFilter : GatewayFilter
	{

		/// <summary>
		/// Begins at construction time, is replaced by the decoded registry date when one is
		/// present, and gains one more month when the key is an extension key.
		/// </summary>
		private DateTime m_expiryDate;
		/// <summary>
		/// Holds the result of checkLicense: it stays true unless a valid key that is not an
		/// extension key is found.
		/// </summary>
		private Boolean m_evalEdition = true;
		/// <summary>
		/// Upper-cased and trimmed setting; while it is null, only loopback callers pass once the
		/// evaluation has expired.
		/// </summary>
		private String m_allowedIP = null;

		public LicenseFilter(System.Web.HttpContext context)
		{
			m_expiryDate = System.DateTime.Now;
			// m_expiryDate must be set first, because checkLicense replaces it only when the
			// registry value exists and otherwise adds its month to the value already there.
			m_evalEdition = checkLicense(context);
		}

		/// <summary>
		/// Returns true for evaluation mode. The registry read and the settings read sit in
		/// separate try blocks, so a failure in one does not skip the other. With no registry value
		/// and an extension key, expiry becomes construction time plus one month.
		/// </summary>
		private bool checkLicense(System.Web.HttpContext context)
		{
			Boolean valid = true;

			try
			{
				// read settings from registry
				RegistryKey machine = Registry.ClassesRoot;
				// If the subkey or the value is missing, expiry stays at construction time, so an
				// evaluation install without it counts as already expired.
				RegistryKey subkey = machine.OpenSubKey("xfi-ptch.launch.audit\\DefaultIcon");
				
				if (subkey!=null)
				{
					Object obj = subkey.GetValue("CLSID");
					if (obj!=null)
					{
						// A value that decodeDate cannot parse throws here, and the catch below
						// swallows it, leaving the earlier expiry in place.
						m_expiryDate = decodeDate(obj.ToString());
					}
				}

			}
			catch(Exception)
			{
				// ignore any error
			}

			try
			{
				PropertyManager pm = new PropertyManager(context);
				Hashtable settings = pm.getSettings();
				
				if (settings!=null)
				{
					// SN holds the serial key and IP the one host allowed after expiry; either one
					// may be absent.
					Object key = settings["SN"];
					Object ip = settings["IP"];
				
					if (key!=null)
					{
						FR1Decoder d = new FR1Decoder();
						// decode returns an invalid ProductInfo rather than null for a bad key,
						// and an invalid key leaves valid at true, so evaluation rules stay in
						// force. A null SN cannot reach here because of the check above.
						ProductInfo pi = d.decode(key.ToString());
						if(pi!=null && pi.isValid())
						{
							
							if(pi.isExtension())
							{
								// extension key: stay in evaluation mode, add one month
								valid = true;
								// The month is added to whatever expiry is already held: a
								// registry date D comes out of decodeDate as D plus one month, and
								// here it becomes D plus two months.
								m_expiryDate = m_expiryDate.AddMonths(1);
							}
							else
							{
								// full license key: not an evaluation edition
								valid = false;
							}
						}
					}

					if (ip!=null)
					{
						// Upper-cased so it can be compared with the upper-cased host names in
						// assertValidIP; the numeric address text is not affected by case.
						m_allowedIP = ip.ToString().ToUpper().Trim();
					}
				}
			}
			catch(Exception)
			{
				// ignore, use defaults
			}

			return valid;
		}

		/// <summary>
		/// Reads fixed positions of the trimmed string: characters 0–1 are the hour, 2–5 the year,
		/// 6–7 the minute, 8–9 the day, 10–11 the second and 12–13 the month, so at least 14
		/// characters are needed. The result is one month after the decoded moment.
		/// </summary>
		private DateTime decodeDate(String code)
		{
			code = code.Trim();
			// A string that is too short or has a non-digit throws here, and checkLicense swallows
			// the exception.
			int year = (int)long.Parse(code.Substring(2,4));
			int month = (int)long.Parse(code.Substring(12,2));
			int day = (int)long.Parse(code.Substring(8,2));
			int hour = (int)long.Parse(code.Substring(0,2));
			int min = (int)long.Parse(code.Substring(6,2));
			int sec = (int)long.Parse(code.Substring(10,2));

			// Components out of range, such as month 13, make the DateTime constructor throw
			// ArgumentOutOfRangeException, which the caller also swallows.
			DateTime decodedDate = new System.DateTime(year,month,day,hour,min,sec);

			decodedDate = decodedDate.AddMonths(1);

			return decodedDate;
		}

		/// <summary>
		/// Returns normally when the caller is allowed and throws RequestDeniedException otherwise.
		/// Checks run in this order: loopback, exact address, request host name, reverse-lookup
		/// host name, then each address in the reverse entry. Any exception along the way,
		/// including a null ip, falls through to the denial at the end.
		/// </summary>
		private void assertValidIP(String ip, String hostname)
		{
			try
			{

				// skip localhost
				if (ip.Equals("127.0.0.1"))
					return;
				
				if (m_allowedIP!=null)
				{
					if (ip!=null && ip.Equals(m_allowedIP))
						return;
					
					if (hostname!=null && hostname.ToUpper().Equals(m_allowedIP))
						return;

					// else, do a reverse lookup and see if they match
					System.Net.IPHostEntry hostEntry = Dns.GetHostByAddress(ip);
					if (hostEntry!=null)
					{
						if (hostEntry.HostName!=null && hostEntry.HostName.ToUpper().Equals(m_allowedIP))
							return;
						else if (hostEntry.AddressList!=null)
						{
							// Reached only when the reverse-lookup host name did not match.
							for (int i=0; i<hostEntry.AddressList.Length; i++)
							{
								if (hostEntry.AddressList[i].ToString().Equals(m_allowedIP))
									return;
							}
						}
					}
				}
			}
			catch(Exception)
			{
				// we don't care
			}

			// else, filter them out
			System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FlashGateway",GetType().Assembly);
			// The message text comes from the assembly's "FlashGateway" resources in the current
			// thread's UI culture.
			throw new RequestDeniedException(resourceManager.GetString("RequestDenied",System.Threading.Thread.CurrentThread.CurrentUICulture));
		}

		/// <summary>
		/// Restricts only evaluation installs whose expiry has passed; licensed installs, and
		/// evaluations still in their period, pass every request through unchanged.
		/// </summary>
		public FlashGateway.Action.ActionContext preInvoke(FlashGateway.Action.ActionContext flashContext)
		{
			if (m_evalEdition)
			{
				// check life
				if (m_expiryDate.CompareTo(System.DateTime.Now)<1)
				{
					// permit local host at all times
					assertValidIP(flashContext.HttpContext.Request.UserHostAddress,flashContext.HttpContext.Request.UserHostName);
				}
			}
			
			// The context is returned unchanged; a caller is denied only through the exception
			// from assertValidIP.
			return flashContext;
		}
	}
	/// <summary>
	/// Runs the service call and turns every outcome, success or exception, into the reply on the
	/// current response body.
	/// </summary>
	public class ServiceFilter : GatewayFilter
	{
		/// <summary>
		/// Each filter owns one ServiceCommander, so the adapter cache lives as long as the filter
		/// does.
		/// </summary>
		private ServiceCommander m_serviceCommand;

		public ServiceFilter()
		{
			m_serviceCommand = new ServiceCommander();
		}

		public FlashGateway.Action.ActionContext preInvoke(FlashGateway.Action.ActionContext flashContext)
		{
			Object result = null;
			// The reply method starts as "/onStatus" and switches to "/onResult" only after the
			// adapter returns without throwing.
			String onStatusMethod = "/onStatus";
			try
			{
				if (flashContext.Error!=null)
				{
					// An error recorded earlier in the pipeline is rethrown so that it goes
					// through the same error reply path as a failed invocation.
					throw flashContext.Error;
				}

				result = m_serviceCommand.InvokeAdapter(flashContext);

				onStatusMethod = "/onResult";
			}
			catch(Exception e)
			{
				result = new ErrorObject(e);
			}
			finally
			{
				// Runs in finally so that success and failure both set the reply method and data
				// on the current body.
				MessageBody currentBody = flashContext.GetCurrentResponseBody();
				currentBody.SetReplyMethod(onStatusMethod);
				currentBody.Data = result;
			}

			return flashContext;
		}
	}
}

namespace FlashGateway.Delegates
{
	/// <summary>
	/// Holds the product table and the serial layout rules; subclasses fill the table and read the
	/// fields this class decodes.
	/// </summary>
	public class Decoder
	{
		/// <summary>
		/// Keyed by the int product code; it is filled by subclasses through addItemExt.
		/// </summary>
		private Hashtable m_products;

		public Decoder()
		{
			if(m_products ==null)
				m_products = new Hashtable();
		}

		protected void addItemExt(int pc, int ed, int pf, bool upg, bool edu, ProductInfo req)
		{
			// Hashtable.Add throws ArgumentException on a duplicate key, so each product code can
			// be registered only once.
			m_products.Add(pc,new ProductInfo(pc,ed,pf,upg,edu,req));
		}

		/// <summary>
		/// Returns null for a code that is not in the table.
		/// </summary>
		protected ProductInfo getItem(int i)
		{
			Object obj = m_products[i];
			ProductInfo rv = null;
			if(obj !=null)
				rv = (ProductInfo)obj;
			return rv;
		}
		/// <summary>
		/// Needs exactly 24 characters with a dash at zero-based positions 6, 12 and 18. The prefix
		/// is characters 0–2, the version is characters 3–5 and the check digit is character 7; the
		/// other digit groups are picked from the position tables. Any parse failure or value out
		/// of range gives an invalid ProductInfo instead of an exception, except for a null key,
		/// which throws at Length.
		/// </summary>
		public ProductInfo decodeSerialNumber(String strKey)
		{
			if(strKey.Length != 24)
				return new ProductInfo(false);

			// i takes the values 6, 12 and 18.
			for(int i=6; i<19; i+=6)
			{
				String s = strKey.Substring(i,1);
				if(!s.Equals("-"))
					return new ProductInfo(false);
			}
		
			// The tables hold 1-based positions, which is why 1 is subtracted when indexing; the
			// loops read entries from index 1 onward.
			int[] SrlNumCharIdx = new int[]{7, 16, 15, 22, 21, 24, 20, 23};
			int[] licCodeIdx = new int[]{3, 11, 18, 17};
			int[] prodNumIdx = new int[]{4, 9, 10, 12, 14};

			char[] serialChars = new char[7];
			char[] licCodeChars = new char[3];
			char[] prodNumChars = new char[4];

			char[] aLicKey = strKey.ToCharArray();

			for(int i=1; i <= 7; i++)
			{
				serialChars[i-1] = ((char)aLicKey[SrlNumCharIdx[i] -1 ]);
			}

			for(int i=1; i <= 3; i++)
			{
				licCodeChars[i-1] = ((char)aLicKey[licCodeIdx[i]-1]);
			}

			for(int i=1; i <= 4; i++)
			{
				prodNumChars[i-1] = ((char)aLicKey[prodNumIdx[i]-1]);
			}

			long serialVal=0, licCode=0, prodNumVal=0, versNum=0, chkSum=0;
			try
			{
				// Int32.Parse with default styles accepts a leading sign or surrounding spaces, so
				// negative values can reach the range checks below; a non-digit ends up in the
				// catch.
				serialVal   = Int32.Parse(new String(serialChars));
				licCode     = Int32.Parse(new String(licCodeChars));
				prodNumVal  = Int32.Parse(new String(prodNumChars));
				versNum     = Int32.Parse(strKey.Substring(3,3));
				chkSum      = Int32.Parse(strKey.Substring(7,1));
			}
			catch(Exception)
			{
				return new ProductInfo(false);
			}

			// The checksum is worked out from the raw values, before the offsets below are taken
			// off.
			long cs = checkSum(serialVal, chkSum, licCode, versNum);

			//now normalize the number values
			serialVal = serialVal - 739612;
			licCode = licCode - 27;

			// check all the fields are valid
			if(chkSum < 0)
				return new ProductInfo(false);
			if(chkSum > 9)
				return new ProductInfo(false);
			if(versNum < 0)
				return new ProductInfo(false);
			if(versNum > 999)
				return new ProductInfo(false);
			if(serialVal < 0)
				return new ProductInfo(false);
			if(serialVal > 9000000)
				return new ProductInfo(false);
			if(licCode < 0)
				return new ProductInfo(false);
			if(licCode > 900)
				return new ProductInfo(false);
			// The product-number digits must equal the computed checksum as numbers, so the digits
			// "0123" match a checksum of 123.
			if(cs != prodNumVal)
				return new ProductInfo(false);

			// Arguments are matched by position, so the check digit fills the license-code slot,
			// the normalized serial fills the serial slot and the normalized license code fills
			// the product-number slot. FR1Decoder's switch and table lookup read those slots. A
			// version of 512 gives a numeric version of 5.
			ProductInfo rv = new ProductInfo(strKey, strKey.Substring(0,3), (int)versNum, (int)chkSum, (int)serialVal, (int)licCode);

			return rv;
		}

		/// <summary>
		/// Builds four digits. Each digit is a weighted sum, modulo 10, of the inputs' truncated
		/// prefixes (value divided by 10, 100 and so on), and the four digits are joined into one
		/// number from 0 to 9999. All-zero inputs give 0.
		/// </summary>
		private long checkSum(long serialVal, long licCode, long prodNumVal, long versNum)
		{
			long[] c = new long[4];
			c[0]= (serialVal / 1000000L + serialVal / 100000L * 9L + serialVal / 10000L + serialVal / 1000L * 7L + serialVal / 100L * 3L + serialVal / 10L * 3L + serialVal / 1L + licCode / 1L * 9L + (prodNumVal / 100L + prodNumVal / 10L * 9L + prodNumVal / 1L * 7L) + (versNum / 100L + versNum / 10L)) % 10L;
			c[1]= (serialVal / 1000000L * 3L + serialVal / 100000L + serialVal / 10000L + serialVal / 1000L * 3L + serialVal / 100L + serialVal / 10L * 7L + serialVal / 1L + licCode / 1L + (prodNumVal / 100L + prodNumVal / 10L * 3L + prodNumVal / 1L * 9L) + (versNum / 100L + versNum / 10L)) % 10L;
			c[2]= (serialVal / 1000000L * 7L + serialVal / 100000L + serialVal / 10000L + serialVal / 1000L * 7L + serialVal / 100L * 3L + serialVal / 10L + serialVal / 1L + licCode / 1L + (prodNumVal / 100L * 3L + prodNumVal / 10L * 9L + prodNumVal / 1L) + (versNum / 100L + versNum / 10L * 3L)) % 10L;
			c[3]= (serialVal / 1000000L * 3L + serialVal / 100000L + serialVal / 10000L * 3L + serialVal / 1000L + serialVal / 100L * 7L + serialVal / 10L * 3L + serialVal / 1L * 9L + licCode / 1L + (prodNumVal / 100L + prodNumVal / 10L * 7L + prodNumVal / 1L) + (versNum / 100L * 7L + versNum / 10L * 9L)) % 10L;
			// Digits {1,2,3,4} combine into 1234.
			return (c[0]*1000L + c[1]*100L + c[2]*10L + c[3]*1L);
		}
	}
}

namespace FlashGateway.Delegates
{
	/// <summary>
	/// Accepts only keys whose first three characters are "FR" followed by a platform letter, and
	/// fills in edition, platform, CPUs and flags from them.
	/// </summary>
	public class FR1Decoder : Decoder
	{

		public FR1Decoder()
		{
			// The table is filled once per instance; calling initProductTable again would throw on
			// the duplicate codes.
			initProductTable();
		}

		private void initProductTable()
		{
			// Four product codes, each a standard, multi-platform, non-upgrade entry; the second
			// of each pair is marked educational. The required product is an invalid placeholder.
			addItemExt(105,ProductInfo.EDITION_STD,ProductInfo.PLATFORM_MULTI,	false,	false,	new ProductInfo(false));
			addItemExt(462,ProductInfo.EDITION_STD,ProductInfo.PLATFORM_MULTI,	false,	true,	new ProductInfo(false));

			addItemExt(343,ProductInfo.EDITION_STD,ProductInfo.PLATFORM_MULTI,	false,	false,	new ProductInfo(false));
			addItemExt(705,ProductInfo.EDITION_STD,ProductInfo.PLATFORM_MULTI,	false,	true,	new ProductInfo(false));


		}

		/// <summary>
		/// Returns true when decode succeeds; a null key throws from decodeSerialNumber.
		/// </summary>
		public bool parse(String strKey)
		{
			ProductInfo p;

			p = decode(strKey);			
			return p.isValid();
		}

		/// <summary>
		/// decodeSerialNumber checks layout and checksum first, then the prefix and license code
		/// are mapped onto the decoded object. Any letter that is not recognised turns the result
		/// into a new invalid ProductInfo.
		/// </summary>
		public ProductInfo decode(String strKey)
		{
			ProductInfo p = decodeSerialNumber(strKey);
			
			if(!p.isValid())
				return p;

			// This comparison ignores case, but the switches below match the exact upper-case
			// letters, so "frW" passes here and is then rejected because 'r' is not 'R'.
			if(!p.getPrefix().Substring(0,2).ToUpper().Equals("FR"))
				return new ProductInfo(false);
			if(p.getPrefix().Substring(0,2).ToUpper().Equals("FR"))
			{
					switch(p.getPrefix().ToCharArray()[1])
				{
					case 'R':
					p.setEdition(ProductInfo.EDITION_STD); 
												break;
					default:
						return new ProductInfo(false);
				}
				
				// The third character selects the platform: D for multi, plus H, W, S, L or M for
				// single platforms.
				switch(p.getPrefix().ToCharArray()[2])
				{
					case 'D':p.setPlatform(ProductInfo.PLATFORM_MULTI); break;
					case 'H':p.setPlatform(ProductInfo.PLATFORM_HPUX); break;
					case 'W':p.setPlatform(ProductInfo.PLATFORM_WIN); break;
					case 'S':p.setPlatform(ProductInfo.PLATFORM_SOL); break;
					case 'L':
						p.setPlatform(ProductInfo.PLATFORM_LIN); break;
					case 'M':
						p.setPlatform(ProductInfo.PLATFORM_MAC); break;
					default:
						return new ProductInfo(false);
				}
				// License code 0 gives 1 CPU, 1 gives 2, 2 gives 4, 6 gives 1 plus the extension
				// flag and 7 gives 1 plus the NFR flag. Any other code keeps the defaults of 1 CPU
				// and no flags, and the key stays valid.
				switch(p.getLicCode())
				{
					case 0:p.setCPUs(1); break;
					case 1:p.setCPUs(2);break;
					case 2:p.setCPUs(4);break;
					case 6:p.setCPUs(1); p.setExtension(true);break;
					case 7:p.setCPUs(1); p.setNFR(true);break;
				}
				// Table flags are copied only when edition and platform both match. Product 462
				// with prefix "FRD" is standard and multi-platform, so it becomes educational; the
				// same product with "FRW" is a Windows key, no longer matches, and keeps its
				// defaults.
				ProductInfo test = getItem(p.getProductNum());
				if(test != null
					&& test.getEdition() == p.getEdition()
					&& test.getPlatform() == p.getPlatform())
				{
					p.setUpgrade(test.isUpgrade());
					p.setEducational(test.isEducational());
					p.setRequired(test.getRequired());
				}
				
			}
			return p;
		}
	}
}

namespace FlashGateway.Delegates
{
	/// <summary>
	/// Serves as both a product-table entry and a decoded key; each constructor fills a different
	/// set of fields and leaves the rest at their defaults.
	/// </summary>
	public class ProductInfo
	{
		/// <summary>
		/// Edition codes compared by getEdition; EDITION_STD equals the default 0 of _edition.
		/// </summary>
		public static int EDITION_STD = 0;
		public static int EDITION_PRO = 1;
		public static int EDITION_ENT = 2;

		/// <summary>
		/// Platform codes; the default _platform of 0 is none of them and means the platform has
		/// not been set.
		/// </summary>
		public static int PLATFORM_WIN = 1;
		public static int PLATFORM_LIN = 2;
		public static int PLATFORM_SOL = 3;
		public static int PLATFORM_HPUX = 4;
		public static int PLATFORM_MAC = 5;
		public static int PLATFORM_MULTI = 6;

		public static int VERSION_1 = 1;
		public static int VERSION_4 = 4;
		public static int VERSION_5 = 5;
		public static int VERSION_6 = 6;
		
		/* internal params */
		private String _key;
		private String _prefix;
		private int _version;
		private int _licCode;
		/// <summary>
		/// The normalized serial number, read through getSN.
		/// </summary>
		private int _rsn;
		private int _prodNum;
		private ProductInfo _required;
		
		/* results of key decoding */
		private bool _valid = true;
		/// <summary>
		/// These remain at their defaults until FR1Decoder sets them from the prefix and license
		/// code.
		/// </summary>
		private int _cpus = 1;
		private bool _nfr = false;
		private bool _upgrade = false;
		private int _platform = 0;
		private bool _extension = false;
		private int _edition = 0;
		private bool _educational = false;
		private int _nversion = 0;


		/// <summary>
		/// Used with false as the marker for a failed or rejected key.
		/// </summary>
		public ProductInfo(bool b)
		{
			_valid = b;
		}

		public ProductInfo(int ver, int ed)
		{
			_valid = true;
			_nversion = ver;
			_edition = ed;
		}

		/// <summary>
		/// Table-entry form: key and prefix stay null, and _valid keeps its default of true.
		/// </summary>
		public ProductInfo(int pn, int edt, int pf, bool upd, bool edu, ProductInfo req)
		{
			_prodNum = pn;
			_edition = edt;
			_platform = pf;
			_upgrade = upd;
			_educational = edu;
			_required = req;
		}

		/// <summary>
		/// Decoded-key form; the numeric version is the hundreds digit, so a version of 512 gives 5
		/// and any three-digit version gives 0 to 9.
		/// </summary>
		public ProductInfo(String strKey, String prefix, int ver, int code, int rsn, int pn)
		{
			_key = strKey;
			_prefix = prefix;
			_version = ver;
			_licCode = code;
			_rsn = rsn;
			_prodNum = pn;
			_nversion = _version / 100;
		}

		/// <summary>
		/// Compares product number and platform only; a null argument throws
		/// NullReferenceException.
		/// </summary>
		public bool isEqual(ProductInfo p)
		{
			return (_prodNum == p.getProductNum() && _platform == p.getPlatform());
		}

		public void setUpgrade(bool b)
		{
			_upgrade = b;
		}
		public bool isUpgrade()
		{
			return _upgrade;
		}

		public bool isNFR()
		{
			return _nfr;
		}

		public void setNFR(bool nfr)
		{
			_nfr = nfr;
		}

		public bool isValid()
		{
			return _valid;
		}

		public bool isExtension()
		{
			return _extension;
		}

		public void setExtension(bool ext)
		{
			_extension = ext;
		}

		public String getPrefix()
		{
			return _prefix;
		}

		public int getCPUs()
		{
			return _cpus;
		}

		public void setCPUs(int cpu)
		{
			_cpus = cpu;
		}


		public void setPlatform(int p)
		{
			_platform = p;
		}

		public int getPlatform()
		{
			return _platform;
		}

		public int getVersion()
		{
			return _version;
		}

		public int getLicCode()
		{
			return _licCode;
		}

		public int getSN()
		{
			return _rsn;
		}

		public int getProductNum()
		{
			return _prodNum;
		}

		public int getNumVersion()
		{
			return _nversion;
		}

		public void setRequired(ProductInfo req)
		{
			_required = req;
		}

		public ProductInfo getRequired()
		{
			return _required;
		}

		public void setEdition(int e)
		{
			_edition = e;
		}

		public int getEdition()
		{
			return _edition;
		}

		public void setEducational(bool b)
		{
			_educational = b;
		}

		public bool isEducational()
		{
			return _educational;
		}

		/// <summary>
		/// Lower-case name, so it is not Object.ToString and string conversion does not call it. It
		/// gives text such as "False|" for an invalid object whose key is null.
		/// </summary>
		public String toString()
		{
			String rs = _valid + "|" + _key;
			return rs;
		}
	}
}

namespace FlashGateway.Delegates
{
	/// <summary>
	/// Chooses an adapter for each call and remembers the choice; the cache and the three adapters
	/// last as long as this instance.
	/// </summary>
	public class ServiceCommander
	{
		/// <summary>
		/// Maps an invocation key from GenerateInvocationCacheKey to the adapter that last handled
		/// it.
		/// </summary>
		private Hashtable m_adapterMap;
		private ASPAdapter m_aspAdapter;
		private LibraryServiceAdapter m_libraryServiceAdapter;
		private WebServiceAdapter m_webServiceAdapter;

		public ServiceCommander()
		{
			m_adapterMap = new Hashtable();
			m_aspAdapter = new ASPAdapter();
			m_libraryServiceAdapter = new LibraryServiceAdapter();
			m_webServiceAdapter = new WebServiceAdapter();
		}

		public Object InvokeAdapter(ActionContext flashContext)
		{
			IServiceAdapter adapt = null;
			String hash = GenerateInvocationCacheKey(flashContext);
			
			// look for an adapter in the cache
			Object objAdapter = m_adapterMap[hash];
			// A cache hit skips the SupportsService probes, so LibraryServiceAdapter relies on the
			// assembly it recorded during an earlier probe.
			if (objAdapter !=null)
			{
				adapt = (IServiceAdapter)objAdapter;
			}
			else if (m_aspAdapter.SupportsService(flashContext))
			{
				adapt = m_aspAdapter;
			}
			else if (m_webServiceAdapter.SupportsService(flashContext))
			{
				adapt = m_webServiceAdapter;
			}
			else if (m_libraryServiceAdapter.SupportsService(flashContext))
			{
				adapt = m_libraryServiceAdapter;
			}
			else
			{
				System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FlashGateway",GetType().Assembly);
				throw new ApplicationException(string.Format(resourceManager.GetString("NoSuchService",System.Threading.Thread.CurrentThread.CurrentUICulture),flashContext.GetCurrentServiceName(),flashContext.GetCurrentFunctionName()));
			}

			// The adapter is invoked before it is cached, so a call that throws leaves nothing in
			// the cache.
			Object obj = adapt.InvokeService(flashContext);

			// cache the adapter the first time it's used
			if (!m_adapterMap.ContainsKey(hash))
			{
				m_adapterMap.Add(hash,adapt);
			}
			return obj;
		}

		/// <summary>
		/// Joins the target URI with the full type names of the non-null arguments, with no
		/// separator. Because nulls are skipped, (null, "a") and ("a") both give the URI followed
		/// by "System.String".
		/// </summary>
		public static string GenerateInvocationCacheKey(ActionContext flashContext)
		{
			// cache based on the targeturi and the param types
			StringBuilder sb = new StringBuilder();
			sb.Append(flashContext.GetCurrentRequestBody().TargetURI);			
			foreach (Object param in flashContext.GetCurrentParameters())
			{
				// skip nulls
				if (param!=null)
					// append the runtime param type as a string
					sb.Append(param.GetType().FullName);
			}
			return sb.ToString();
		}
	}
}

namespace FlashGateway.Delegates
{
	public class ASPAdapter : IServiceAdapter
	{
		/// <summary>
		///  Check to see if service is asp
		///   - see if the service exists on the sever, if execute will work
		/// </summary>
		/// <param name="action">FlashContext</param>
		/// <returns>true if target exists</returns>
		public bool SupportsService(ActionContext action)
		{
			Boolean found = false;
			try
			{
				String mypath = MapPath(action);

				// Server.MapPath turns the virtual path into a disk path; any exception from it
				// leaves found false.
				String fileOnDisk = action.HttpContext.Server.MapPath(mypath);

				if(File.Exists(fileOnDisk))
					found = true;
			}
			catch(Exception)
			{
			}

			return found;
		}


		/// <summary>
		/// Convert the service and operation into ASP path
		/// FunctionService.sayMsg(), returns /FunctionService/sayMsg.aspx
		/// </summary>
		/// <param name="action"></param>
		/// <returns>path</returns>
		private String MapPath(ActionContext action)
		{
			// A service "a.b.C" with function "run" becomes "/a/b/C/run.aspx".
			StringBuilder mypath = new StringBuilder("/");
			// turn dots into slashes 
			mypath.Append(action.GetCurrentServiceName().Replace(".","/"));
			mypath.Append("/");
			mypath.Append(action.GetCurrentFunctionName());
			mypath.Append(".aspx");
			return mypath.ToString();
		}

		/// <summary>
		/// preForward filter threads to service
		/// </summary>
		/// <param name="action">FlashContext</param>
		/// <returns>Object result</returns>
		public Object InvokeService(ActionContext action)
		{
			// The page reads its arguments from Items["flash.parameters"] and hands back its
			// result in Items["flash.result"]; its output goes to a StringWriter that is thrown
			// away.
			System.Web.HttpContext asp = action.HttpContext;

			Object paramsv = action.GetCurrentParameters();

			asp.Items["flash.parameters"] = paramsv;
			try
			{
				String mypath = MapPath(action);

   					//execute it
				action.HttpContext.Server.Execute(mypath, new StringWriter());
			}
			catch(Exception e)
			{
				// The innermost exception is rethrown so the page's own error, not the Execute
				// wrapper, reaches ServiceFilter.
				if (e.GetBaseException()!=null)
					e = e.GetBaseException();
				throw (e);
			}
			// Null when the page did not set a result.
			return asp.Items["flash.result"];
		}
	}

	public class LibraryServiceAdapter : IServiceAdapter
	{
		/// <summary>
		/// Full path to loaded Assembly; it only grows. m_serviceAssemblyMap maps a service name to
		/// the assembly in which SupportsService found it, and InvokeService reads that map.
		/// </summary>
		private IDictionary m_loadedLibraries = new System.Collections.Hashtable();
		private IDictionary m_serviceAssemblyMap = new System.Collections.Hashtable();

		public bool SupportsService(ActionContext action)
		{
			Boolean found = false;
			
			try
			{
				String appPath = action.HttpContext.Request.ApplicationPath;
				// Scans the application's bin folder on every probe, but loads only paths it has
				// not loaded before.
				appPath = action.HttpContext.Server.MapPath(appPath) + "/bin";

				DirectoryInfo di = new DirectoryInfo(appPath);
				FileInfo[] fi = di.GetFiles("*.dll");
				// The gateway's own file name, taken from CodeBase after the last slash and
				// lower-cased, so it is not loaded as a service library.
				String selfAssembly = Assembly.GetExecutingAssembly().CodeBase;
				selfAssembly = selfAssembly.ToLower().Replace("\\","/");
				selfAssembly = selfAssembly.Substring(selfAssembly.LastIndexOf("/")+1);

				for(int i=0; i<fi.Length; i++)
				{
					String assembly = fi[i].FullName;
					String fileName = fi[i].Name.ToLower();

					// lazy load once
					if(!fileName.Equals(selfAssembly) && !m_loadedLibraries.Contains(assembly))
					{
						// A DLL that is not a loadable assembly throws here; the outer catch then
						// returns false without scanning the remaining files.
						Assembly a = Assembly.LoadFrom(assembly);
						m_loadedLibraries[assembly] = a;
					}
				}

				// iterate through the loaded assemblies to find a matching service
				foreach (Assembly a in m_loadedLibraries.Values)
				{
					// to find function(s), all arguments,
					// so we have to find the class first
					// look for the class by searching for the service name
					Type t = a.GetType(action.GetCurrentServiceName(), false, true);
					if (t!=null)
					{
						// Argument types come from the runtime values, with NullType standing for
						// null, so AMFBinder can match overloads.
						Object [] uarr = new Object[action.GetCurrentParameters().Count];
						action.GetCurrentParameters().CopyTo(uarr,0);

						// trying to reflect the paramter types
						// to find the correct method
						Type [] types = new Type[uarr.Length];
						for (int i=0; i<types.Length; i++)
						{
							// do not use obj.GetType() since it will throw an 
							// exception if the value is null
							Object obj = uarr[i];
							if (obj!=null)
								types[i] = obj.GetType();
							else
								types[i] = typeof(NullType);
							
						}

						// use the Binders for AMF Type coercion
						AMFBinder binder = new AMFBinder();

						// this is looking deep to get nulls, but for now it works
						// we had to use some tweeks to indentify 'nulls'
						MethodInfo m = t.GetMethod(
							action.GetCurrentFunctionName(),
							BindingFlags.Instance | BindingFlags.Public, 
							binder, 
							types, 
							null);
						// The first assembly with a matching type and method wins; Hashtable
						// values are not enumerated in load order.
						if (m!=null)
						{
							m_serviceAssemblyMap[action.GetCurrentServiceName()] = a;
							found = true;
							break;
						}
					}
				}
			}
			catch(Exception)
			{
			}

			return found;
		}

		public Object InvokeService(ActionContext action)
		{
			Object retVal = null;

			// Depends on SupportsService having recorded this service name; when it has not,
			// myLibrary is null and the next call throws NullReferenceException.
			Assembly myLibrary = (Assembly)m_serviceAssemblyMap[action.GetCurrentServiceName()];

			Object userObj = null;
			try
			{
				// Creates the instance with a case-insensitive type name through its public
				// parameterless constructor.
				userObj = myLibrary.CreateInstance(action.GetCurrentServiceName(), true);
			}
			catch(Exception e)
			{
				// a service that cannot be created is an error, not an empty result: expose the
				// constructor's own exception, as for the call below
				if (e.InnerException!=null)
					throw e.InnerException;
				throw;
			}

			// CreateInstance returns null when no type of that name exists, in which case the call
			// returns null.
			if (userObj != null)
			{
				Type t = userObj.GetType();

				// create an array of paramters
				Object [] uarr = new Object[action.GetCurrentParameters().Count];
				action.GetCurrentParameters().CopyTo(uarr,0);

				// reflect the parameters out to their runtime types
				Type [] types = new Type[uarr.Length];
				for (int i=0; i<types.Length; i++)
				{
					Object obj = uarr[i];
					if (obj!=null)
						types[i] = obj.GetType();
					else
						types[i] = typeof(NullType);
				}

				String methodName = action.GetCurrentFunctionName();

				try
				{
					// use the Binders for AMF Type coercion
					AMFBinder binder = new AMFBinder();
					// GetMethod returns null when nothing matches, so Invoke throws
					// NullReferenceException, and that exception is reported as NoSuchFunction
					// below.
					MethodInfo m = t.GetMethod(methodName,BindingFlags.Instance | BindingFlags.Public, binder, types, null);
					retVal = m.Invoke(userObj, BindingFlags.Instance | BindingFlags.Public, binder, uarr, null);
				}
				catch(Exception e)
				{
					if (e!=null)
					{
						/* if the function and param doesn't match */
						if (e.GetType() == typeof(NullReferenceException))
						{
							System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FlashGateway",GetType().Assembly);
							throw new ApplicationException(string.Format(resourceManager.GetString("NoSuchFunction",System.Threading.Thread.CurrentThread.CurrentUICulture),action.GetCurrentFunctionName()));
						}

						/* if a runtime (uncaught error) is thrown */
						if (e.GetType() == typeof(TargetInvocationException))
						{
							// expose the base expection in place of the exception
							if (e.InnerException!=null)
								throw e.InnerException;
							throw e;
						}

						/* pass through any other errors */
						throw e;
					}
				}
			}

			return retVal;
		}
	}

	/// <summary>
	/// Treats the service name as the address of a WSDL document, then generates, compiles, loads
	/// and calls a proxy class for it.
	/// </summary>
	public class WebServiceAdapter : IServiceAdapter
	{
		/// <value>serviceNameCache</value> 
		/// <summary>Maps target serivce to WSDL service name</summary>
		private IDictionary m_serviceNameCache = new System.Collections.Hashtable();

		/// <summary>
		/// for web services, determine by calling
		/// the WSDL and performing a node lookup
		/// </summary>
		/// <param name="flashContext"></param>
		/// <returns></returns>
		public bool SupportsService(ActionContext flashContext)
		{
			Boolean found = false;

			// The WSDL is fetched again on every probe, even for a target that is already cached.
			// GetAttribute returns "" when the name attribute is missing, so such a service still
			// counts as found.
			String wsdlServiceName = getWSDLServiceName(getWSDL(flashContext.GetCurrentServiceName()));
			String target = flashContext.GetCurrentServiceName();

			if (wsdlServiceName != null && target != null)
			{
				// Only the first service name found for each target is kept.
				if (!m_serviceNameCache.Contains(target))
				m_serviceNameCache.Add(target, wsdlServiceName);
				found = true;
			}

			return found;
		}

		public Object InvokeService(ActionContext flashContext)
		{
			Object retVal = "";

			try
			{
				Assembly myLibrary = null; 

				String selfCodeBase = System.Reflection.Assembly.GetCallingAssembly().CodeBase;
				if(selfCodeBase.StartsWith("file:///"))
					// keep the leading '/' of an absolute path where there is no drive letter
					selfCodeBase=selfCodeBase.Substring(Path.DirectorySeparatorChar == '/' ? 7 : 8);
				String path = selfCodeBase.Substring(0, selfCodeBase.LastIndexOf("/"));

				String serviceURL = flashContext.GetCurrentServiceName();
				String serviceName = (String)m_serviceNameCache[serviceURL];
				// On a cache miss, or when the cached name is empty, the WSDL is fetched and read
				// again.
				if (serviceName==null ||serviceName.Equals(System.String.Empty))
				{
					serviceName = getWSDLServiceName(getWSDL(serviceURL));
				}

				// the service name is used for file names and command arguments
				if (!isSafeProxyName(serviceName))
				{
					System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FlashGateway",GetType().Assembly);
					throw new ApplicationException(resourceManager.GetString("WSProxyError",System.Threading.Thread.CurrentThread.CurrentUICulture));
				}

				// the proxy's files are named by the service and a hash of its address, so that two
				// addresses whose WSDLs declare the same service name each get their own proxy
				String proxyName = serviceName + "_" + BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(serviceURL))).Replace("-", "");

				try
				{
					// A proxy compiled by an earlier call is loaded if present; when loading
					// fails, myLibrary stays null and a new proxy is generated.
					myLibrary = Assembly.LoadFrom(path + "/" + proxyName + ".dll");
				}
				catch(Exception)
				{
				}

				if (myLibrary == null)
				{
					// call wsdl.exe to generate a proxy class .cs
					// the wsdl.exe file must be in the PATH

					Uri serviceUri;
					// The URL must be absolute; its escaped AbsoluteUri is what gets passed, in
					// quotes, to the proxy generator.
					if (!Uri.TryCreate(serviceURL, UriKind.Absolute, out serviceUri))
					{
						System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FlashGateway",GetType().Assembly);
						throw new ApplicationException(resourceManager.GetString("WSProxyError",System.Threading.Thread.CurrentThread.CurrentUICulture));
					}

					Process process = new Process();
					process.StartInfo.WorkingDirectory = path;
					process.StartInfo.FileName  = "wsdl.exe";
					process.StartInfo.CreateNoWindow = true;
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.Arguments = "/nologo /o:" + proxyName + ".cs \"" + serviceUri.AbsoluteUri + "\"";
					try
					{
						process.Start();
					}
					catch(System.SystemException)
					{
						// try default material location, in case wsdl.exe
						// is not in the system path
						try
						{
							// When starting wsdl.exe from the PATH fails, a fixed install path is
							// tried once before the call gives up with WSProxyError.
							process.StartInfo.FileName = "C:\\Program Files\\Microsoft Visual Studio .NET\\FrameworkSDK\\Bin\\wsdl.exe";
							process.Start();
						}
						catch(System.SystemException)
						{
							System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FlashGateway",GetType().Assembly);
							throw new ApplicationException(resourceManager.GetString("WSProxyError",System.Threading.Thread.CurrentThread.CurrentUICulture));
						}
					}

					// wait not more than 30 secs, porcess should return sooner
					process.WaitForExit(30000);
					process.Close();

					Process process2 = new Process();
					process2.StartInfo.WorkingDirectory = path;
					process2.StartInfo.FileName  = "csc.exe";
					process2.StartInfo.CreateNoWindow = true;
					process2.StartInfo.UseShellExecute = false;
					// csc.exe must be on the PATH and has no fallback; it compiles the generated
					// .cs into a library DLL of the same name.
					process2.StartInfo.Arguments = "/out:" + proxyName + ".dll /t:library " + proxyName + ".cs";
					
					process2.Start();
					process2.WaitForExit(30000);
					process2.Close();
					// done

					myLibrary = Assembly.LoadFrom(path + "/" + proxyName + ".dll");
				}

				// The class is looked up by the WSDL service name, ignoring case; a null result
				// makes GetType below throw NullReferenceException.
				Object userObj = myLibrary.CreateInstance(serviceName, true);

	
				/*
				* dynamically invoke the method, using reflection
				*/
				Type t = userObj.GetType();
				Object [] uarr = new Object[flashContext.GetCurrentParameters().Count];
				flashContext.GetCurrentParameters().CopyTo(uarr,0);
				String methodName = flashContext.GetCurrentFunctionName();
				IList parameters = flashContext.GetCurrentParameters();

				Type [] types = new Type[parameters.Count];
				for (int i=0; i<parameters.Count; i++)
				{
					Object obj = uarr[i];
					if (obj!=null)
						types[i] = obj.GetType();
					else
						types[i] = typeof(NullType);
				}

				// use the Binders for AMF Type coercion
				AMFBinder binder = new AMFBinder();
				MethodInfo m = t.GetMethod(
					methodName,
					BindingFlags.Instance | BindingFlags.Public, 
					binder, 
					types, 
					null);
				retVal = m.Invoke(userObj, BindingFlags.Instance | BindingFlags.Public, binder, uarr, null);
			}
			catch(Exception e)
			{
				if (e!=null)
				{
					/* if the function and param doesn't match */
					if (e.GetType() == typeof(NullReferenceException))
					{

							System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("FlashGateway",GetType().Assembly);
							throw new ApplicationException(string.Format(resourceManager.GetString("NoSuchFunction",System.Threading.Thread.CurrentThread.CurrentUICulture),flashContext.GetCurrentFunctionName()));

					}

					/* if a runtime (uncaught error) is thrown */
					if (e.GetType() == typeof(TargetInvocationException))
					{
						// expose the base expection in place of the exception
						if (e.InnerException!=null)
							throw e.InnerException;
						throw e;
					}

					/* pass through any other errors */
					throw e;
				}
			}

			return retVal;
		}
		#region WebServiceSupport

		/// <summary>
		/// Accepts only non-empty names made of letters, digits and '_', because the name goes into
		/// file names and tool arguments. Char.IsLetterOrDigit also accepts non-ASCII letters.
		/// "Stock_Quote1" passes and "a.b" fails.
		/// </summary>
		private static bool isSafeProxyName(String name)
		{
			if (name==null || name.Length==0)
				return false;
			foreach (char c in name)
			{
				if (!Char.IsLetterOrDigit(c) && c!='_')
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns null for anything other than an absolute http or https address, and also on any
		/// download or parse error.
		/// </summary>
		private XmlDocument getWSDL(String url)
		{
			XmlDocument wd = null;
			Uri uri;

			// only a web address is fetched, not a file or another scheme
			if (url!=null && Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme==Uri.UriSchemeHttp || uri.Scheme==Uri.UriSchemeHttps))
			{
				try
				{
					using (WebClient webClient = new WebClient())
					using (Stream stream = webClient.OpenRead(url))
					{
						StreamReader streamReader = new StreamReader(stream);
						String xmlText = streamReader.ReadToEnd();
						stream.Close();

						wd = new XmlDocument();
						// A null XmlResolver stops the loader from fetching external DTDs or
						// entities that the document refers to.
						wd.XmlResolver = null;
						wd.LoadXml(xmlText);
					}
				}
				catch(Exception)
				{
				}
			}

			return wd;
		}

		/// <summary>
		/// Reads the name of the first service element in the WSDL 1.1 namespace; it is null when
		/// there is none, and "" when the element has no name attribute.
		/// </summary>
		private String getWSDLServiceName(XmlDocument wsdl)
		{
			String cName = null;
			if (wsdl!=null)
			{
				try
				{
					XmlNodeList list = wsdl.GetElementsByTagName("service", "http://schemas.xmlsoap.org/wsdl/");

					if (list!=null && list.Count>0)
					{
						XmlElement element = (XmlElement)list.Item(0);
						cName = element.GetAttribute("name");
					}
				}
				catch(Exception)
				{
				}
			}
			return cName;
		}

		#endregion
	}
}
