using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Daltatix.Crypto.DaltatixException;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Daltatix.Crypto.Utils
{
	internal class LDAP
	{
		private string _DomainIP;
		private string _UserName;
		private string _Password;
		/// <summary>
		/// Replaced on every GetCertificate call and disposed at the end of that call.
		/// </summary>
		private DirectoryEntry _DirRoot;

		#region | Properties |

		public string UserName
		{
			get { return _UserName; }
			set { _UserName = value; }
		}

		public string Password
		{
			get { return _Password; }
			set { _Password = value; }
		}

		/// <summary>
		/// Khởi tạo LDAP
		/// </summary>
        public LDAP()
		{
			_DomainIP = string.Empty;
			_UserName = string.Empty;
			_Password = string.Empty;
			_DirRoot = null;
		}

		/// <summary>
		/// Khởi tạo LDAP có tham số
		/// </summary>
		/// <param name="domainIP">Địa chỉ server</param>
		/// <param name="userName">User name truy cập server</param>
		/// <param name="password">Mật khẩu truy cập server</param>
        public LDAP(string domainIP, string userName, string password)
		{
			SetLDAPServer(domainIP);
			_UserName = userName;
			_Password = password;
			_DirRoot = null;
		}

		#endregion

		#region | Method |

		/// <summary>
		/// Thiết lập địa chỉ Server
		/// </summary>
		/// <param name="ipAddress">Địa chỉ IP</param>
		public void SetLDAPServer(string ipAddress)
		{
			if (ipAddress == null) throw new ArgumentNullException("ipAddress");
			if (ipAddress.Trim() == string.Empty) throw new ArgumentException("ipAddress is empty.", "ipAddress");

			_DomainIP = ("LDAP://" + ipAddress);
		}

        /// <summary>
		/// Lấy danh sách chứng thư số theo dinstinguishedName từ AD
		/// </summary>
		/// <param name="sDN">Distinguished name</param>
		/// <returns>X509Certificate2Collection Danh sách chứng thư số</returns>
        public X509Certificate2Collection GetCertificate(string sDN)
		{
			if (sDN == null)
			{
				throw new ArgumentNullException("sDN");
			}

			if (sDN.Trim() == string.Empty)
			{
				throw new ArgumentException("sDN is empty", "sDN");
			}

			// The parameterless constructor leaves all three fields empty, so these checks throw
			// InitException until the server and credentials are set.
			if (_DomainIP == null || _DomainIP.Trim() == string.Empty) throw new InitException("Domain IP not initialize.");
			if (_UserName == null || _UserName.Trim() == string.Empty) throw new InitException("Username not initialize.");
			if (_Password == null || _Password.Trim() == string.Empty) throw new InitException("Password not initialize.");

			_DirRoot = new DirectoryEntry(_DomainIP, _UserName, _Password, AuthenticationTypes.SecureSocketsLayer);
			X509Certificate2Collection lstTS = new X509Certificate2Collection();

			_DirRoot.Path = _DomainIP + "/" + GetSearchArea(_UserName);

			DirectorySearcher orgSearcher = new DirectorySearcher(_DirRoot);
			try
			{
				orgSearcher.PropertiesToLoad.Add("userCertificate;binary");
				
				orgSearcher.Filter = ConvertFilterString(sDN);
				SearchResultCollection orgResults = orgSearcher.FindAll();

				foreach (SearchResult sr in orgResults)
				{
					// Values are read from the bound entry's own properties, not from the search
					// result. Each value that is non-null and not empty when converted to a string
					// is taken as the bytes of one certificate.
					foreach (var v in sr.GetDirectoryEntry().Properties["userCertificate;binary"])
					{
						if (v != null && v.ToString() != string.Empty)
						{
							byte[] valueAsBytes = v as byte[];
							X509Certificate2 ts = new X509Certificate2(valueAsBytes);
							lstTS.Add(ts);
						}
					}
				}
				orgResults.Dispose();
			}
			catch (COMException cex)
			{
				// Directory COM errors surface as ArgumentException, and all other errors as
				// BaseException. Both keep only the message.
				throw new ArgumentException(cex.Message);
			}
			catch (Exception ex)
			{
				throw new BaseException(ex.Message);
			}
			finally
			{
				// Runs on success and on error, so the directory entry is always released.
				_DirRoot.RefreshCache();
				_DirRoot.Dispose();
			}
			return lstTS;
		}

		/// <summary>
		/// Chuyển đổi kiểu dữ liệu chuổi đang lưu trữ trên AD
		/// </summary>
		/// <param name="strFilter"></param>
		/// <returns></returns>
		private static string ConvertFilterString(string strFilter)
		{
			// Turns a DN into an AND filter. "cn=A, ou=B, dc=x" becomes "(&(cn=A)(ou=B))". An
			// input whose only parts contain dc= gives "(&)".
			if (strFilter == null || strFilter == string.Empty) throw new ArgumentNullException("strFilter");
			string sNewFilter = "(&(";

			try
			{
				string sFilter = string.Join(",", strFilter.Split(',').Select(n => n.Trim()));

				List<String> lstFilter = sFilter.Split(',').ToList();

				// The match is case-sensitive, so "DC=" parts stay in the filter.
				List<String> lstSpecial = lstFilter.Where(n => n.IndexOf("dc=") >= 0).ToList();
				foreach (var s in lstSpecial)
					lstFilter.Remove(s);

				foreach (String s in lstFilter)
					sNewFilter += (s + ")(");

				// TrimEnd removes the "(" left open after the last part, and the added ")" closes
				// the "(&" group.
				sNewFilter = sNewFilter.TrimEnd('(') + ")";
			}
			catch
			{
				throw;
			}

			return sNewFilter;
		}

		/// <summary>
		/// Removes every space one at a time, so "a b c" becomes "abc".
		/// </summary>
		private static string SpaceTrim(string input)
		{
			int findIndex = input.IndexOf(" ");

			string retString = input;

			while (findIndex > -1)
			{
				retString = retString.Substring(0, findIndex) + retString.Substring(findIndex + 1, retString.Length - findIndex - 1);
				findIndex = retString.IndexOf(" ");
			}

			return retString;
		}

		/// <summary>
		/// Lấy vùng quét dữ liệu
		/// </summary>
		/// <param name="distinguishedName">Username từ CA</param>
		/// <returns></returns>
		private static string GetSearchArea(string distinguishedName)
		{
			// A null name is not rejected here and makes Split throw NullReferenceException.
			if (distinguishedName == string.Empty) throw new ArgumentNullException("distinguishedName");

			string retStr = string.Empty;

			List<String> lstFilter = distinguishedName.Split(',').ToList();

			// Only the first part containing "cn=" is removed. When no part contains it, Find
			// returns null, Remove does nothing, and the whole DN is returned unchanged. Parts are
			// not trimmed.
			string sMainCN = lstFilter.Find(n => n.IndexOf("cn=") >= 0);
			lstFilter.Remove(sMainCN);

			foreach (String s in lstFilter)
				retStr += (s + ",");

			return retStr.TrimEnd(',');
		}

		#endregion
	}
}
