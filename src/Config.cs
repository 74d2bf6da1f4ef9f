/*
 * Describes the XML settings document that XmlSerializer reads and writes: a config root whose
 * child elements map one to one onto the properties below, plus any number of pair entries.
 */
using System.Xml;
using System.Xml.Serialization;

namespace TallySync
{
	[XmlRoot("config")]
	public class Config
	{
		private string _run;
		private string _connection;
		private int _idle;
		private string _comport;
		private string _apn;
		private string _proxy;
        private string _logpath;
		/// <summary>
		/// Initialised here, so Pairs is an empty collection rather than null when the XML has no
		/// pair elements. Because the property is marked XmlElement rather than XmlArray, each pair
		/// appears as a repeated pair element directly under config, with no wrapper.
		/// </summary>
		private PairCollection _pairs=new PairCollection();

		public Config()
		{}

		[XmlElement("run")]			public string Run	{get {return _run;}		set {_run=value;}}
		[XmlElement("connection")]	public string Connection {get {return _connection;} set{_connection=value;}}
		[XmlElement("idle")]		public int Idle		{get {return _idle;}	set {_idle=value;}}
		[XmlElement("comport")]		public string ComPort {get {return _comport;} set {_comport=value;}}
		[XmlElement("apn")]			public string APN	{get {return _apn;}		set {_apn=value;}}
		[XmlElement("proxy")]		public string Proxy	{get {return _proxy;}	set {_proxy=value;}}
        [XmlElement("logpath")]     public string LogPath { get { return _logpath; } set { _logpath = value;}}
        [XmlElement("pair")]        public PairCollection Pairs { get { return _pairs; } set { _pairs = value;}}

    }
}
