/*
 * Holds serializable license data (product, seat count, license type, validity window, hash,
 * comment) and formats the validity window as display text; PrepareLicense is a virtual hook that
 * returns true here.
 */
using System;

namespace Simplex.Licensing
{
	public enum LicenseType { Simple = 1, Float = 2 };

	[Serializable]
	public class BaseLicenseInfo
	{
		public Int32 Version;
		public Guid GUID;
		public DateTime Date;
		public String Product;
		public Int32 ProductVersion;
		public Int32 Count;
		public LicenseType Type;
		public DateTime BeginDate;
		public DateTime EndDate;
		public Byte[] Hash;
		public String Comment;

		public BaseLicenseInfo()
		{
		}

		public String GetPeriodString()
		{
			String retvalue = "";
			// MinValue and MaxValue act as open bounds, so each date is printed only when it is
			// set.
			if (this.BeginDate > DateTime.MinValue)
				retvalue += "c " + this.BeginDate.ToShortDateString() + " ";
			if (this.EndDate < DateTime.MaxValue)
				retvalue += "по " + this.EndDate.ToShortDateString() + " ";
			// With BeginDate at MinValue and EndDate at MaxValue, both tests fail and the fixed
			// no-limit text is used.
			if (retvalue.Length == 0)
				retvalue = "бессрочная";
			return retvalue;
		}

		public virtual Boolean PrepareLicense()
		{
			return true;
		}
	};
}
