/*
 * Checks sign-in and the balance against the stand's account server. A figure comes back only when
 * both a user and a password are given. The main window shows the figure in pounds and pence, and
 * keeps it when a later refresh is refused.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace YellCrawler.Tests
{
	[Collection("stand")]
	public class AccountTests
	{
		Stand stand;

		public AccountTests(Stand stand)
		{
			this.stand = stand;
		}

		static string Balance(string user, string password)
		{
			return (string)Stand.Call(null, typeof(SearchForm), "GetCurrentBalance", user, password);
		}

		[Fact]
		public void SignInGetsTheBalanceAndAnEmptyPasswordIsRefused()
		{
			Assert.Equal("0", Balance("alice", "secret"));
			int pence;
			Assert.False(Int32.TryParse(Balance("alice", ""), out pence));
			Assert.False(Int32.TryParse(Balance("", "secret"), out pence));
		}

		[Fact]
		public void RefreshBalanceShowsTheServersFigureInPoundsAndPence()
		{
			using(SearchForm form = new SearchForm())
			{
				Stand.Set(form, "user", "bob");
				Stand.Set(form, "password", "pw");
				// 1005 pence shows as £ 10.05.
				stand.Server.AddPence("bob", 1005);
				Stand.Call(form, typeof(SearchForm), "buttonRefreshBalance_Click", null, EventArgs.Empty);
				Stand.Call(form, typeof(SearchForm), "timerUpdateUI_Tick", null, EventArgs.Empty);
				Assert.Equal("Current Balance - £ 10.05", Stand.Get<Label>(form, "labelCredit").Text);

				// A refused reply keeps the balance and says so.
				Stand.Set(form, "password", "");
				// The password is now empty, so the server refuses, and the stored 1005 must
				// survive.
				System.Collections.ArrayList texts = Stand.Answer(1);
				Stand.Call(form, typeof(SearchForm), "buttonRefreshBalance_Click", null, EventArgs.Empty);
				Assert.Equal(new object[] { "We are sorry but we could not retrieve your balance at this time. Please try again." }, texts.ToArray());
				Assert.Equal(1005, Stand.Get<int>(form, "balance"));
			}
		}
	}
}
