/*
 * Holds the XML-mapped settings for one sync pair, and a typed list of them used by Config.Pairs.
 * Pair maps Id to an attribute and the other properties to child elements. PairCollection wraps
 * CollectionBase's inner list, casts on read and refuses to add an instance it already holds.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;

namespace TallySync
{
	[XmlRoot("pair")]
	public class Pair
	{
		private string _id;
		private string _host;
		private string _service;
		private string _method;
		private string _source;
		private string _destination;
		private string _login;
		private string _password;
		private int _interval;
		private DateTime _lastsync;

		public Pair()
		{
			_id="";
			_host="";
			_service="";
			_method="";
			_source="";
			_destination="";
			_login="";
			_password="";
			_interval=0;
			// Every string starts empty rather than null and LastSync starts at DateTime.MinValue,
			// so a pair read from XML with missing elements keeps these values.
			_lastsync=DateTime.MinValue;
		}

		[XmlAttribute("id")]		public string Id		{get {return _id;}			set {_id=value;}}
		[XmlElement("host")]		public string Host		{get {return _host;}		set {_host=value;}}
		[XmlElement("service")]		public string Service	{get {return _service;}		set {_service=value;}}
		[XmlElement("method")]		public string Method	{get {return _method;}		set {_method=value;}}
		[XmlElement("source")]		public string Source	{get {return _source;}		set {_source=value;}}
		[XmlElement("destination")]	public string Destination{get {return _destination;} set {_destination=value;}}
		[XmlElement("login")]		public string Login		{get {return _login;}		set {_login=value;}}
		[XmlElement("password")]	public string Password	{get {return _password;}	set {_password=value;}}
		[XmlElement("interval")]	public int Interval		{get {return _interval;}	set {_interval=value;}}
		[XmlElement("lastsync")]	public DateTime LastSync{get {return _lastsync;}	set {_lastsync=value;}}
	}
	//-------------------------------------------------------
	public class PairCollection :  CollectionBase
	{

		public PairCollection()
		{}

		public virtual bool IsSynchronized 	{get { return false; }}

		/// <summary>
		/// Forwards to the inner list's SyncRoot. IsSynchronized is false, so callers sharing the
		/// collection across threads must lock on it themselves.
		/// </summary>
		public virtual object SyncRoot 	{	get { return base.List.SyncRoot; }}

		public virtual void CopyTo(Pair[] array, int index)
		{
			base.List.CopyTo(array, index);
		}

		public virtual bool IsFixedSize { get { return false; }	}

		public virtual bool IsReadOnly { get { return false; } }

		public virtual Pair this[int index]
		{
			get
			{
				// The cast throws InvalidCastException if something other than a Pair was stored
				// through the inner list.
				return (Pair) base.List[index];
			}
			set
			{
				base.List[index] = value;
			}
		}

		public virtual void Add(Pair pair)
		{
			// Contains uses the list's equality, and Pair does not override Equals, so only the
			// same instance is refused. Two Pairs with equal values are both kept.
			if (!Contains(pair))
				base.List.Add(pair);
		}

		public virtual bool Contains(Pair pair)
		{
			return base.List.Contains(pair);
		}

		public virtual int IndexOf(Pair pair)
		{
			return  base.List.IndexOf(pair);
		}

		public virtual void Remove(Pair pair)
		{
			// Removing a pair that is not present does nothing.
			if (Contains(pair))
				base.List.Remove(pair);
		}

		public virtual void Insert(int index, Pair pair)
		{
			// Unlike Add, Insert and the indexer setter do not check for duplicates.
			base.List.Insert(index, pair);
		}
	}
	//-------------------------------------------------------

}
