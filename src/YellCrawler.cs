/*
 * Pulls search requests from a handler one at a time, downloads each page and scrapes business
 * listings out of its HTML with regular expressions. Start keeps asking TargetRequest for the next
 * item until it gets null. A page with a disambiguation notice raises Disambiguation and is not
 * scraped. Other pages run three listing patterns into one result list and, when they contain
 * "<strong>1<", also collect paging links. AdditionalLinks and ResultsFound fire after every
 * attempt, including failed and disambiguation pages.
 */
using System;
using System.Text;
using System.Collections;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;

namespace YellCrawler
{
	public class YellCrawler
	{
		/// <summary>
		/// One scraped listing. All three AddSites methods set Email to empty, and only AddSitesv1
		/// fills Url.
		/// </summary>
		public class YellEntry
		{
			public string Name;
			public string Url;
			public string Address;
			public string Phone;
			public string Email;
		}
		
		/// <summary>
		/// Start stops its loop when a handler returns null.
		/// </summary>
		public delegate SearchManager.SearchItem TargetRequestHandler();
		public delegate void ResultsFoundHandler( ArrayList results );
		public delegate void AdditionalLinksHandler( string source, ArrayList links );
		/// <summary>
		/// locationRelated is true when the page lists several locations rather than several
		/// matches.
		/// </summary>
		public delegate void DisambiguationHandler( string url, bool locationRelated );

		public event TargetRequestHandler	TargetRequest;
		public event ResultsFoundHandler	ResultsFound;
		public event AdditionalLinksHandler	AdditionalLinks;
		public event DisambiguationHandler	Disambiguation;

		public YellCrawler()
		{

		}

		public void Start()
		{
			SearchManager.SearchItem search;
			// Both lists are cleared and reused on every pass, so a handler that keeps the
			// reference sees its contents change and must copy them to keep them.
			ArrayList output = new ArrayList();
			ArrayList links = new ArrayList();

			while( null != (search = TargetRequest()) )
			{
				output.Clear();
				links.Clear();

				try
				{
					// DownloadPage returns an empty string on any failure, and an empty page
					// matches nothing, so it yields empty lists.
					string content = DownloadPage( search );

					bool locationRelated;

					if( IsDisambiguationPage( content, links, out locationRelated ) )
					{
						if( Disambiguation != null )
							Disambiguation( search.url, locationRelated );

						// The finally block still runs after continue, so handlers get the
						// disambiguation links and an empty result list.
						continue;
					}

					// The patterns don't overlap: v1 needs a link inside the h2, v2's lookahead
					// forbids one, and v3 needs a different class name.
					AddSitesv1( content, output );
					AddSitesv2( content, output );
					AddSitesv3( content, output );

					if( -1 != content.IndexOf("<strong>1<") )
					{
						GetSibilings( content, links );
					}
				}
				catch( System.Exception e )
				{
					// The message box blocks the loop until it is dismissed; the finally block
					// runs afterwards.
					System.Windows.Forms.MessageBox.Show( e.ToString() );
				}
				finally
				{
					AdditionalLinks( search.url, links );
					ResultsFound( output );
				}
			}
		}

		/// <summary>
		/// Downloads the page and reports whether it has several matches; related stays null when
		/// it doesn't.
		/// </summary>
		public static bool GetDisambiguationsFor( SearchManager.SearchItem search, out ArrayList related )
		{
			string content = DownloadPage( search );

			return GetDisambiguationTerms( content, out related );
		}

		private static void SaveBuffer( string buffer, string path )
		{
			using( System.IO.StreamWriter sw = new StreamWriter(path) )
			{
				sw.Write( buffer );
				sw.Close();
			}
		}


		/// <summary>
		/// Any exception is swallowed and the page comes back as an empty string. The 30-second
		/// timeout covers GetResponse.
		/// </summary>
		private static string DownloadPage( SearchManager.SearchItem search )
		{	
			HttpWebRequest request = null;
			HttpWebResponse response = null;
			Encoding enc;
			StreamReader sr = null;
			string tmpContent = string.Empty;

			try 
			{
				request = (HttpWebRequest)WebRequest.Create( search.url );
				request.Referer = search.referer;
				request.Timeout = 30000;
				response = (HttpWebResponse)request.GetResponse();
				
				// The Content-Encoding header value is passed to GetEncoding as a charset name; if
				// it is unsupported or absent, the StreamReader default is used.
				if( response.ContentEncoding != null && response.ContentEncoding != "" )
				{
					try { enc = Encoding.GetEncoding( response.ContentEncoding ); }
					catch( NotSupportedException ) { enc = null; }
				
					if( enc != null )
						sr = new StreamReader( response.GetResponseStream(), enc );
					else
						sr = new StreamReader( response.GetResponseStream() );
				}
				else
					sr = new StreamReader( response.GetResponseStream() );

				tmpContent = sr.ReadToEnd();
			}
			catch( Exception ) {} 
			finally
			{ 
				if( sr != null )
					sr.Close(); 
				if( response != null )
					response.Close(); 
			}

			return tmpContent;
		}


		private bool IsDisambiguationPage( string content, ArrayList links, out bool locationRelated )
		{
			bool isDisambiguation = false;
			locationRelated = false;

			if( -1 != content.IndexOf("has several matches for") )
			{
				isDisambiguation = true;
			}
			else if( -1 != content.IndexOf("several locations containing the term") )
			{
				isDisambiguation = true;
				locationRelated = true;
			}

			if( isDisambiguation )
			{
				MatchCollection mc = Regex.Matches( content, "\"(?<link>/ucs/UcsSearchAction\\.do(;jsessionid=[^?]*)?\\?keywords=[^\"]*)",
					System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled );

				foreach( Match m in mc )
				{
					links.Add("http://www.yell.com" + m.Groups["link"].Value );
				}
			}

			return isDisambiguation;
		}


		/// <summary>
		/// Unlike IsDisambiguationPage, this checks only the "several matches" phrase. The url
		/// group starts at "&amp;clarifyIndex=", so it is a query fragment, not a full URL. It is
		/// paired with the link's decoded anchor text.
		/// </summary>
		private static bool GetDisambiguationTerms( string content, out ArrayList terms )
		{
			bool isDisambiguation = false;
			terms = null;

			if( -1 != content.IndexOf("has several matches for") )
			{
				terms = new ArrayList();
				isDisambiguation = true;

				MatchCollection mc = Regex.Matches( content, "\"/ucs/UcsSearchAction\\.do(;jsessionid=[^?]*)?\\?keywords=.*?(?<url>&clarifyIndex=[^&]*(&clarifyOptions=[^&]*)?)[^>]*>(?<term>[^<]*)",
					System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled );

				foreach( Match m in mc )
				{
					terms.Add( new SearchManager.SearchItem( m.Groups["url"].Value,
						RemoveHttpEscapes(m.Groups["term"].Value) ) );
				}
			}
			
			return isDisambiguation;
		}

		private static string RemoveGarbage( string target )
		{
			if( target == null )
				throw new System.ArgumentNullException("target");

			// Entity replacement runs before whitespace collapsing, so "&nbsp;" turns into a space
			// that is then merged. For example, "a&nbsp;&nbsp; b" becomes "a b".
			string result = target.Replace( "&nbsp;", " " );
			result = result.Replace( "&amp;", "&" );
			result = result.Replace( "&lt;", "<" );
			result = result.Replace( "&gt;", ">" );
			result = result.Replace( "%3A", ":" );
			result = result.Replace( "%2F", "/" );
			result = result.Replace( "%3F", "?" );
			result = result.Replace( "%3D", "=" );

			result = Regex.Replace( result, "\\s+", " ", RegexOptions.None ).Trim();

			return result;
		}

		/// <summary>
		/// Decodes entities without percent decoding or whitespace collapsing, so line breaks
		/// survive. Because "&amp;amp;" is replaced before "&amp;lt;", "&amp;amp;lt;" ends up as
		/// "&lt;".
		/// </summary>
		private static string RemoveHttpEscapes( string target )
		{
			if( target == null )
				throw new System.ArgumentNullException("target");

			string result = target.Replace( "&nbsp;", " " );
			result = result.Replace( "&amp;", "&" );
			result = result.Replace( "&lt;", "<" );
			result = result.Replace( "&gt;", ">" );

			return result;
		}

		private static void AddSitesv1( string content, ArrayList container )
		{
			// The url group takes the text after xUrl= up to the first "&". The lazy (.|\n)*?
			// spans lines to the next address div. [\D]* skips non-digits, newlines included, so
			// phone starts at the first digit and runs to the end of that line.
			MatchCollection mc = Regex.Matches( content, @"<div\ class=""companyname"">[^<]*<h2[^<]*<a
											  .*
											  xUrl=
											  (?<url>[^&]*)
											  [^>]*>(?<name>[^<]*)
											  (.|\n)*?
											   <div\ class=""address"">\s*(?<address>[^<]*)
												 [^<]*</div>
												 [^<]*<div
											   [^<]*<div
											 [^<]*<strong>[\D]*
											 (?<phone>[^\n]*)",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace |
				System.Text.RegularExpressions.RegexOptions.Compiled );

			foreach( Match m in mc )
			{
				YellEntry ye = new YellEntry();
				// Name and phone are stored raw here, so entities and trailing markup on the line
				// stay in them.
				ye.Name = m.Groups["name"].ToString();
				ye.Address = RemoveGarbage( m.Groups["address"].ToString() );
				ye.Phone = m.Groups["phone"].ToString();
				ye.Url = RemoveGarbage( m.Groups["url"].ToString() );
				ye.Email = string.Empty;
				container.Add( ye );
			}
		}

		private static void AddSitesv2( string content, ArrayList container )
		{
			// IgnorePatternWhitespace drops the line breaks and tab padding, so only the tokens
			// count. The lookahead limits matches to headings with no link inside the h2.
			MatchCollection mc = Regex.Matches( content, @"<div\ class=""companyname"">[^<]*<h2>(?=[^<]*</h2>)(?<name>[^<]*)
											  (.|\n)*?
													   <div\ class=""address"">
																 (?<address>[^<]*)
																 [^<]*</div>
																 [^<]*<div
																 [^<]*<div
																 [^<]*<strong>[\D]*
																 (?<phone>[^\n]*)",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace |
				System.Text.RegularExpressions.RegexOptions.Compiled );

			foreach( Match m in mc )
			{
				YellEntry ye = new YellEntry();

				ye.Name = RemoveGarbage( m.Groups["name"].Value );
				ye.Address = RemoveGarbage( m.Groups["address"].Value );
				ye.Phone = RemoveHttpEscapes( m.Groups["phone"].Value );
				ye.Url = string.Empty;
				ye.Email = string.Empty;

				container.Add( ye );
			}
		}

		private static void AddSitesv3( string content, ArrayList container )
		{
			// In v3 the name must be followed directly by </h2>. The escaped \s requires exactly
			// one whitespace character after the address div, and RemoveGarbage trims any further
			// whitespace.
			MatchCollection mc = Regex.Matches( content, @"<div\ class=""fle\-companyname"">[^<]*<h2>(?<name>[^<]*)</h2>
													(.|\n)*?
													 <div\ class=""address"">\s
													(?<address>[^<]*)
												   [^<]*</div>
													   [^<]*<div
													 [^<]*<div
												   [^<]*<strong>[\D]*
												   (?<phone>[^\n]*)",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace |
				System.Text.RegularExpressions.RegexOptions.Compiled );

			foreach( Match m in mc )
			{
				YellEntry ye = new YellEntry();
				ye.Name = m.Groups["name"].Value;
				ye.Address = RemoveGarbage( m.Groups["address"].Value );
				ye.Phone = RemoveHttpEscapes( m.Groups["phone"].Value );
				ye.Url = string.Empty;
				ye.Email = string.Empty;
				container.Add( ye );
			}
		}

		/// <summary>
		/// Collects paging links, which end at the first apostrophe, and then drops the last one.
		/// The Count check keeps RemoveAt from throwing when nothing was added. In Start the list
		/// is empty on entry, so only these links are affected.
		/// </summary>
		private static void	GetSibilings( string content, ArrayList container )
		{
			MatchCollection mc = Regex.Matches( content, @"(?<link>/ucs/UcsSearchAction\.do(;jsessionid=[^?]*)?\?startAt=[^']*)",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase
				| System.Text.RegularExpressions.RegexOptions.Compiled );

			foreach( Match m in mc )
			{
				// RemoveHttpEscapes turns "&amp;" between query parameters back into "&".
				container.Add( "http://www.yell.com" + RemoveHttpEscapes( m.Groups["link"].Value ) );
			}

			if( container.Count > 0 )
				container.RemoveAt( container.Count - 1 );
		}
	}
}
