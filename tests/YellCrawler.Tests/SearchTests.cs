using System;
using System.Collections;
using System.Windows.Forms;
using Xunit;
using YellEntry = YellCrawler.YellCrawler.YellEntry;

namespace YellCrawler.Tests
{
	[Collection("stand")]
	public class SearchTests
	{
		public SearchTests(Stand stand)
		{
		}

		static YellEntry Find(SearchManager manager, string name)
		{
			foreach(YellEntry entry in Stand.Entries(manager))
			{
				if(name == entry.Name)
				{
					return entry;
				}
			}
			return null;
		}

		[Fact]
		public void SpecificPlaceFetchesEveryResultPageInAllThreeForms()
		{
			SearchManager manager = Stand.Crawl(new SearchManager(), "plumb", "", SearchManager.Location.SPECIFIC, "leeds");
			Assert.Equal("Idle. 23 firms available.", manager.ToString());
			YellEntry linked = Find(manager, "Aire Valley Plumbing");
			Assert.Equal("http://www.aire-valley-plumbing.co.uk", linked.Url);
			Assert.Equal("1 Kirkgate, Leeds", linked.Address);
			Assert.Equal("0113 496 0100", linked.Phone);
			Assert.Equal("2 Kirkgate, Leeds", Find(manager, "Armley Heating & Plumbing").Address);
			Assert.Equal("0113 496 0103", Find(manager, "Bramley Bathrooms").Phone);
			Assert.NotNull(Find(manager, "Wetherby Water Works"));
		}

		[Fact]
		public void CountySearchesEachOfItsTowns()
		{
			SearchManager manager = Stand.Crawl(new SearchManager(), "plumb", "", SearchManager.Location.COUNTY, "West Yorkshire");
			Assert.Equal(24, manager.ResultCount);
			Assert.Equal(SearchManager.Location.COUNTY, manager.LocationType);
			Assert.NotNull(Find(manager, "Bradford Boiler Care"));
		}

		[Fact]
		public void AFirmListedTwiceShowsOnceAndAWebsiteOnTheDirectoryIsDropped()
		{
			SearchManager manager = Stand.Crawl(new SearchManager(), "", "", SearchManager.Location.SPECIFIC, "Bradford");
			Assert.Equal(new string[] { "Bradford Boiler Care", "Green Thumb Garden Centre" }, Stand.Names(manager).ToArray(typeof(string)));
			Assert.Equal("", Find(manager, "Bradford Boiler Care").Url);
			// A new search starts with no firm remembered from the last one.
			Stand.Crawl(manager, "", "", SearchManager.Location.SPECIFIC, "Bradford");
			Assert.Equal(2, manager.ResultCount);
		}

		[Fact]
		public void OnlyTheCheckedTopicsAreSearched()
		{
			// The owner is a window with its own message loop, as the main window is; the
			// framework's cross-thread check is on, as under a debugger.
			Form owner = new Form();
			System.Threading.ManualResetEvent shown = new System.Threading.ManualResetEvent(false);
			owner.Load += delegate { shown.Set(); };
			System.Threading.Thread ui = new System.Threading.Thread(delegate() { Application.Run(owner); });
			ui.IsBackground = true;
			ui.Start();
			shown.WaitOne();
			Control.CheckForIllegalCrossThreadCalls = true;
			SearchManager manager = new SearchManager();
			manager.owner = owner;
			manager.Start("garden", "", SearchManager.Location.SPECIFIC, "Leeds", 1);
			TopicDisambigation dialog = null;
			// Polls the open forms every 100 ms, up to 100 times (about 10 seconds), for the topic
			// dialog the crawl opens.
			for(int i = 0; i < 100 && null == dialog; i++)
			{
				System.Threading.Thread.Sleep(100);
				foreach(Form form in Application.OpenForms)
				{
					dialog = form as TopicDisambigation ?? dialog;
				}
			}
			CheckedListBox topics = Stand.Get<CheckedListBox>(dialog, "checkedListBoxTopics");
			// The dialog's controls belong to the owner's thread, and with the cross-thread check
			// on they must be reached through Invoke.
			dialog.Invoke(new MethodInvoker(delegate
			{
				Assert.Equal(new object[] { "Garden Centres", "Garden Services" }, new ArrayList(topics.Items).ToArray());
				// Unchecking Garden Services leaves only Garden Centres, whose Leeds firms are the
				// two names asserted at the end.
				topics.SetItemChecked(1, false);
				Stand.Get<Button>(dialog, "buttonOK").PerformClick();
			}));
			Stand.Wait(manager, SearchManager.State.STOPPED);
			// CheckForIllegalCrossThreadCalls is static, so it is turned off again before later
			// tests run.
			Control.CheckForIllegalCrossThreadCalls = false;
			owner.Invoke(new MethodInvoker(owner.Close));
			Assert.Equal(new string[] { "Acme Garden Centre", "Green Fingers Ltd" }, Stand.Names(manager).ToArray(typeof(string)));
		}

		[Fact]
		public void APlaceMatchingSeveralTownsSearchesThemAll()
		{
			SearchManager manager = Stand.Crawl(new SearchManager(), "garden centres", "", SearchManager.Location.SPECIFIC, "Newport");
			ArrayList names = Stand.Names(manager);
			names.Sort();
			// The names are sorted first, so the check does not depend on which town is crawled
			// first.
			Assert.Equal(new string[] { "Usk Valley Garden Centre", "Wrekin Garden Centre" }, names.ToArray(typeof(string)));
		}

		[Fact]
		public void StopEndsTheCrawlAfterTheRequestInFlight()
		{
			SearchManager manager = new SearchManager();
			manager.Start("plumb", "", SearchManager.Location.UK, "", 1);
			// Waits until the first firm arrives, so that Stop lands while the crawl is running.
			for(int i = 0; i < 100 && 0 == manager.ResultCount; i++)
			{
				System.Threading.Thread.Sleep(100);
			}
			Assert.StartsWith("Crawling. ", manager.ToString());
			manager.Stop();
			Assert.StartsWith("Stopping. ", manager.ToString());
			Stand.Wait(manager, SearchManager.State.STOPPED);
			Assert.True(manager.ResultCount < 31);
		}
	}
}
