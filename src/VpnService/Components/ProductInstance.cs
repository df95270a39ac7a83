/*
 * Holds descriptive data for one installed product as a plain property bag. The parameterless
 * constructor sets nothing, so every field stays null or zero until code in the same assembly
 * assigns it through the internal setters. Callers outside the assembly can only read the values
 * through IProductInstance.
 */
namespace VpnService.Components
{
	#region Usings
	using Foundation.Common.Data;
	using Foundation.Vpn.Sdk;
	using System;
	using System.Collections.Generic;
	#endregion
	
	/// <summary>
	/// Represents the product instance.
	/// </summary>
	/// <seealso cref="Foundation.Vpn.Sdk.IProductInstance">
	/// </seealso>
	internal sealed class ProductInstance :
		IProductInstance
	{
		#region Fields
		string fullImageName;
		string displayName;
		string primaryCanonicalName;
		ICollection<string> alternativeCanonicalNames;
		string brand;
		Version version;
		int release;
		string packageId;
		IValueProvider<string> channel;
		IValueProvider<string> tag;
		IValueProvider<string> deviceHash;
		#endregion
		#region Creation
		#region Construction
		/// <summary>
		/// Leaves every field at its default and no setter validates its input, so readers must
		/// handle null names, a null Version and a Release of 0 until the instance is filled in.
		/// </summary>
		public ProductInstance()
		{
		}
		#endregion
		#endregion
		
		#region Properties
		public string FullImageName
		{
			get { return fullImageName; }
			internal set { fullImageName = value; }
		}

		public string DisplayName
		{
			get { return displayName; }
			internal set { displayName = value; }
		}

		public string PrimaryCanonicalName
		{
			get { return primaryCanonicalName; }
			internal set { primaryCanonicalName = value; }
		}

		/// <summary>
		/// The collection is stored by reference, so later changes made through the reference that
		/// was assigned are visible here.
		/// </summary>
		public ICollection<string> AlternativeCanonicalNames
		{
			get { return alternativeCanonicalNames; }
			internal set { alternativeCanonicalNames = value; }
		}

		public string Brand
		{
			get { return brand; }
			internal set { brand = value; }
		}

		public Version Version
		{
			get { return version; }
			internal set { version = value; }
		}

		public int Release
		{
			get { return release; }
			internal set { release = value; }
		}

		public string PackageId
		{
			get { return packageId; }
			internal set { packageId = value; }
		}

		/// <summary>
		/// Channel, Tag and DeviceHash hold providers rather than strings; this object keeps only
		/// the provider reference, and the string itself is obtained from that provider by whoever
		/// reads it.
		/// </summary>
		public IValueProvider<string> Channel
		{
			get { return channel; }
			internal set { channel = value; }
		}

		public IValueProvider<string> Tag
		{
			get { return tag; }
			internal set { tag = value; }
		}

		public IValueProvider<string> DeviceHash
		{
			get { return deviceHash; }
			internal set { deviceHash = value; }
		}
		#endregion
	}
}
