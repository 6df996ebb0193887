/*
 * Runs a multithreaded crawl of a directory search site. Start records the search and runs
 * RealStart on a new thread; RealStart lets the user prune related topics, queues one search URL
 * per town from config.xml (or one for the given location), then starts worker threads that all
 * run Start on one shared crawler. The crawler takes work from OnTargetRequest, reports firms
 * through OnResultsFound and queues followed links through OnLinksFound. threadsRunning counts
 * requests handed out but not yet answered by OnLinksFound, and the state drops to STOPPED once
 * that count is zero and no more work will be handed out.
 */
using System;
using System.Threading;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Xml.XPath;

using System.Windows.Forms;

namespace YellCrawler
{
	public class SearchManager
	{

		/// <summary>
		/// Pairs a URL with its referer; for related-term suggestions, referer holds the topic name
		/// and url a suffix appended to each search URL.
		/// </summary>
		public class SearchItem
		{
			public string		url;
			public string		referer;
			public SearchItem(string _url,string _referer)
			{
				url = _url;
				referer = _referer;
			}
		}

		public enum Location
		{
			UK,
			COUNTRY,
			COUNTY,
			SPECIFIC,
		}
		public enum State
		{
			STOPPED,
			STOPPING,
			RUNNING
		}

		string					searchFor = null,searchFirm = null,searchWhere = null;

		public Form				owner = null;

		/// <summary>
		/// Its length of 25 is the upper limit on the threads argument of Start.
		/// </summary>
		Thread[]				workers = new Thread[25];
 
		ArrayList				results = new System.Collections.ArrayList();
		/// <summary>
		/// Phone numbers already added, used to skip duplicates; after 10000 keys, new phones are
		/// no longer recorded.
		/// </summary>
		Hashtable				htResults = new Hashtable();

		ArrayList				disambiguation = new ArrayList();

		Queue					waiting = new Queue();
		State					state = State.STOPPED;
		Location				locationType = Location.UK;

		/// <summary>
		/// Incremented when OnTargetRequest hands out an item, decremented in OnLinksFound.
		/// </summary>
		int						threadsRunning = 0;
		int						maxThreads = 0;

		public SearchManager()
		{
		}

		public void Start(string searchFor,string searchFirm,Location locationType, string searchWhere, int threads)
		{
			// Calls while running or stopping do nothing.
			if(state == State.STOPPED)
			{
				// Checked before any field changes, so a rejected call leaves the previous run's
				// results intact.
				if(threads > workers.Length)
				{
					throw new ArgumentOutOfRangeException("threads");
				}

				state			= State.RUNNING;
				this.searchFor	= searchFor;
				this.searchFirm = searchFirm;
				this.searchWhere= searchWhere;
				this.locationType = locationType;
				this.maxThreads = threads;
				this.waiting.Clear();
				this.results.Clear();
				htResults.Clear();
				disambiguation.Clear();
				// RealStart may show a dialog and read files, so it runs off the caller's thread.
				new System.Threading.Thread(new ThreadStart(RealStart)).Start();
			}
		}

		private void RealStart()
		{
			YellCrawler crawler = new YellCrawler();
			crawler.ResultsFound	+= new YellCrawler.ResultsFoundHandler(this.OnResultsFound);
			crawler.AdditionalLinks	+= new YellCrawler.AdditionalLinksHandler(this.OnLinksFound);
			crawler.TargetRequest	+= new YellCrawler.TargetRequestHandler(this.OnTargetRequest);
			crawler.Disambiguation	+= new YellCrawler.DisambiguationHandler(this.OnDisambiguationPage);

			//Find topic disambiguation
			ArrayList searchSuggestions		= null;
			TopicDisambigation webTopic		= null;
			if(GetRelatedTerms(searchFor,out searchSuggestions))
			{
				webTopic					= new TopicDisambigation();
				foreach(SearchItem item in searchSuggestions)
				{
					webTopic.availableTopics.Add(new TopicDisambigation.TopicInfo(item.referer, true));
				}

				// The dialog is shown on the owner's thread, which its window belongs to.
				if(null != owner)
				{
					owner.Invoke(new MethodInvoker(delegate { webTopic.ShowDialog(owner); }));
				}
				else
				{
					webTopic.ShowDialog(owner);
				}

				foreach(TopicDisambigation.TopicInfo topic in webTopic.availableTopics)
				{
					//Remove topic if it has not been selected for searching

					if(!topic.search)
					{
						foreach(SearchItem item in searchSuggestions)
						{
							if(topic.name == item.referer)
							{
								searchSuggestions.Remove(item);
								break;
							}
						}
					}
				}
			}
			else
			{
				// A single empty suggestion makes every search URL below get queued once,
				// unchanged.
				searchSuggestions		= new System.Collections.ArrayList(1);
				searchSuggestions.Add(new SearchItem("",""));
			}

			XPathDocument			doc	= null;
			XPathNodeIterator		it	= null;
			XPathNavigator			nav = null;

			try
			{
				// For SPECIFIC, it stays null and one search uses searchWhere as typed.
				if(Location.SPECIFIC != locationType)
				{
					string		strCrawlerPath	= System.Reflection.Assembly.GetExecutingAssembly().Location;
					// Drops the file name, keeping the assembly's directory.
					strCrawlerPath				= strCrawlerPath.Substring(0, strCrawlerPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

					doc							= new XPathDocument(strCrawlerPath + System.IO.Path.DirectorySeparatorChar + "config.xml");
					nav							= doc.CreateNavigator();
					switch(locationType)
					{
						case Location.UK:
							it = nav.Select("//town");
							break;
						case Location.COUNTRY:
							// searchWhere goes straight into the XPath expression, inside single
							// quotes.
							it = nav.Select("uk/country[@name='" + searchWhere + "']//town");
							break;
						case Location.COUNTY:
							it = nav.Select("uk/country/county[@name='" + searchWhere + "']//town");
							break;
					}
				}
			}
			catch(Exception e)
			{
				// If loading fails before it is set, the crawl falls back to a single search for
				// searchWhere.
				MessageBox.Show(e.ToString());
			}

			if(null != it)
			{
				while(it.MoveNext())
				{
					foreach(SearchItem item in searchSuggestions)
					{
						// Each town is quoted and combined with every suggestion: 3 towns and 2
						// suggestions queue 6 items.
						waiting.Enqueue(new SearchItem((GetSearchUrl(searchFor,searchFirm,"\"" + it.Current.Value + "\"") + item.url), "http://www.yell.com/ucs/HomePageAction.do?tab=homesearch"));
					}
				}
			}
			else
			{
				foreach(SearchItem item in searchSuggestions)
				{
					waiting.Enqueue(new SearchItem((GetSearchUrl(searchFor,searchFirm,searchWhere) + item.url), "http://www.yell.com/ucs/HomePageAction.do?tab=homesearch"));
				}
			}

			threadsRunning	= 0;
			for(int i=0;i<maxThreads;i++)
			{
				// All workers share one crawler instance, so its handlers run concurrently on
				// these threads.
				workers[i] = new Thread(new ThreadStart(crawler.Start));
				workers[i].IsBackground = true;
				workers[i].Name			= "th_" + i;
				workers[i].Start();
			}
		}

		public void Stop()
		{
			if(State.RUNNING == state)
			{
				// Only marks STOPPING; OnTargetRequest then hands out nothing, and the state
				// becomes STOPPED when a request sees no work outstanding.
				state = State.STOPPING;
			}
		}

		public void GetResults(Array destination,int index,int count)
		{
			// Like ResultCount, this takes the results lock, since workers may still be adding.
			lock(results.SyncRoot)
			{
				results.CopyTo(index,destination,0,count);
			}
		}

		public int ResultCount
		{
			get
			{
				lock(results.SyncRoot)
				{
					return results.Count;
				}
			}
		}

		public State CurrentState
		{
			get{ return state; }
		}

		public Location LocationType
		{
			get{ return locationType; }
		}

		/// <summary>
		/// Hides rather than overrides, so it applies only through a SearchManager-typed reference.
		/// </summary>
		new public string ToString() 
		{
			string toRet = string.Empty;
			switch(state)
			{
				case State.RUNNING:
					toRet = "Crawling. " + ResultCount + " firms found so far.";
					break;
				case State.STOPPING:
					toRet = "Stopping. " + threadsRunning + " requests left to finish.";
					break;
				case State.STOPPED:
					toRet = "Idle. " + ResultCount + " firms available.";
					break;
			}

			return toRet;
		}

		private static string GetSearchUrl(string sfor,string firm,string where)
		{
			string			strKeywords	= System.Web.HttpUtility.UrlEncode(sfor);
			string			strFirm		= System.Web.HttpUtility.UrlEncode(firm);
			string			strLocation	= System.Web.HttpUtility.UrlEncode(where);
	
			return "http://www.yell.com/ucs/UcsSearchAction.do?" + 
				   "searchType=classic&ooa=on&keywords=" +
				   strKeywords + "&companyName=" +
				   strFirm + "&location=" +
				   strLocation + "&x=37&y=9";
		}

		private static bool GetRelatedTerms(string term,out ArrayList related)
		{
			// Related terms come from a UK-wide search for the term with no firm name.
			return YellCrawler.GetDisambiguationsFor(new SearchItem	( 
																		GetSearchUrl (term,string.Empty,"uk"),
																		"http://www.yell.com/ucs/HomePageAction.do?tab=homesearch"
																	),
																	out related
																);
		}

		private SearchItem OnTargetRequest()
		{
			bool			toRetry	= true;
			SearchItem		toRet	= null;
			if(State.RUNNING == state)
			{
				do
				{
					lock(waiting.SyncRoot)
					{
						// An empty queue with requests still out keeps polling, since OnLinksFound
						// may add more links.
						if(waiting.Count == 0)
						{
							if(0 == threadsRunning)
							{
								toRetry = false;
							}
						}
						else
						{
							toRet = (SearchItem)waiting.Dequeue();
							Interlocked.Increment(ref threadsRunning);
						}
					}
					// Sleeps on every pass, even after an item was taken.
					Thread.Sleep(200);
				}
				while(null == toRet && toRetry);
			}

			// With nothing outstanding, RUNNING or STOPPING both end in STOPPED.
			if(0 == threadsRunning && State.STOPPED != state)
			{
				state=State.STOPPED;
			}
			return toRet;
		}

		private void OnResultsFound(ArrayList _results)
		{
			lock(results.SyncRoot)
			{
				foreach(YellCrawler.YellEntry entry in _results)
				{
					if(!htResults.ContainsKey(entry.Phone))
					{
						// Any URL containing "yell" is blanked before the entry is stored.
						if(-1 != entry.Url.IndexOf("yell"))
						{
							entry.Url = string.Empty;
						}
						results.Add(entry);
						if(htResults.Count < 10000)
						{
							htResults.Add(entry.Phone,string.Empty);
						}
					}
				}
			}
		}

		private void OnLinksFound(string source,ArrayList links)
		{
			lock(waiting.SyncRoot)
			{
				foreach(string link in links)
				{
					waiting.Enqueue(new SearchItem(link,source));
				}
			}
			// Marks the request that produced these links as finished, even when the list is
			// empty.
			Interlocked.Decrement(ref threadsRunning);
		}

		private void OnDisambiguationPage(string page,bool locationRelated)
		{
			// Pages that are not location-related are ignored.
			if(locationRelated)
			{
				lock(disambiguation.SyncRoot)
				{
					disambiguation.Add(page);
				}
			}
		}
	}
}
