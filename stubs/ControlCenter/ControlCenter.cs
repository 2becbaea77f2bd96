// Stand-in for the host program (ControlCenter) that loads the page through IPage. The real host is
// not rebuilt: this holds only what the page and the example call, in its plainest working form.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using QlClr.Otp;

namespace ControlCenter
{
	// What the host calls on each of its pages
	public interface IPage
	{
		void LinkFired(Byte number);
		bool IsChangePossible(ref Object page);
		string GetName();
		string GetDescription();
		Array GetLinks();
		BitmapSource GetIcon();
		PagePresenter GetPresenter();
		void Initialize(DataSource ds);
		double GetMaxHeight();
		double GetMaxWidth();
		string GetId();
		void OnActivated(IPage lastPage);
		bool WillActivate();
		void CustomAction(string param);
		bool IsAvailable();
	}

	// Stand-in for one of the host's own pages: only its id counts, and it is its name too
	public class HostPage : IPage
	{
		private string _id;

		public HostPage(string id)
		{
			_id = id;
		}

		public void LinkFired(Byte number)
		{
			return;
		}
		public bool IsChangePossible(ref Object page)
		{
			return true;
		}
		public string GetName()
		{
			return _id;
		}
		public string GetDescription()
		{
			return _id;
		}
		public Array GetLinks()
		{
			return new string[0];
		}
		public BitmapSource GetIcon()
		{
			return null;
		}
		public PagePresenter GetPresenter()
		{
			return new PagePresenter() { ChildPage = this };
		}
		public void Initialize(DataSource ds)
		{
			return;
		}
		public double GetMaxHeight()
		{
			return 0;
		}
		public double GetMaxWidth()
		{
			return 0;
		}
		public string GetId()
		{
			return _id;
		}
		public void OnActivated(IPage lastPage)
		{
			return;
		}
		public bool WillActivate()
		{
			return true;
		}
		public void CustomAction(string param)
		{
			return;
		}
		public bool IsAvailable()
		{
			return true;
		}
	}

	// The identified user and the tokens it holds
	public class User
	{
		private TokenCreator _tokenCreator = new TokenCreator();
		private List<Token> _tokens = new List<Token>();

		public TokenCreator OtpTokenCreator
		{
			get { return _tokenCreator; }
		}

		public void AddOtpToken(Token token)
		{
			// Add to the user's token list
			_tokens.Add(token);
		}
	}

	// What the host shares with its pages
	public class DataSource
	{
		private Dictionary<string, IPage> _pages = new Dictionary<string, IPage>();
		private User _identifiedUser;
		private IPage _currentPage;
		private string _instructions;
		private string _links;

		public DataSource(User identifiedUser)
		{
			_identifiedUser = identifiedUser;
		}

		public User IdentifiedUser
		{
			get { return _identifiedUser; }
		}
		public IPage CurrentPage
		{
			get { return _currentPage; }
			set { _currentPage = value; }
		}
		public string Instructions
		{
			get { return _instructions; }
			set { _instructions = value; }
		}
		public string Links
		{
			get { return _links; }
			set { _links = value; }
		}

		// Register a page under its own id
		public void AddPage(IPage page)
		{
			_pages[page.GetId()] = page;
		}

		// The registered page of that id, or null
		public IPage GetPage(string id)
		{
			IPage page;
			return _pages.TryGetValue(id, out page) ? page : null;
		}
	}

	public static class InfraTools
	{
		// The host's string table, reduced to the ids the page uses
		private static Dictionary<string, string> _strings = new Dictionary<string, string>
		{
			{ "OtpImportName", "Import token" },
			{ "OtpImportDescription", "Import a one-time-password token" },
			{ "OtpFilterSdtid", "SDTID files (*.sdtid)|*.sdtid" },
		};

		// The real host reads enterprise policy; this one reads the environment variable of that name
		public static T GetPolicy<T>(string name, T defaultValue)
		{
			string value = Environment.GetEnvironmentVariable(name);
			if (String.IsNullOrEmpty(value))
				return defaultValue;
			return (T)Convert.ChangeType(value, typeof(T));
		}

		public static string GetString(string id)
		{
			return _strings[id];
		}

		public static void ShowError(Window owner, Exception ex)
		{
			MessageBox.Show(owner, ex.Message);
		}
	}

	public static class WaitWindow
	{
		// Runs the work on the calling thread to its end; its exception reaches the caller
		public static void WaitFor(DoWorkEventHandler work, object argument)
		{
			work(null, new DoWorkEventArgs(argument));
		}
	}

	public class MainWindow : Window
	{
		// CanExecute stays false unless the host binds it
		public static readonly ICommand AutoExportUser = new RoutedCommand("AutoExportUser", typeof(MainWindow));
	}

	// Shows one page
	public class PagePresenter : ContentControl
	{
		public IPage ChildPage
		{
			get { return (IPage)Content; }
			set { Content = value; }
		}
	}

	public static class Skin
	{
		// The folder skin beside this assembly
		public static string GetSkinPath()
		{
			return Path.Combine(Path.GetDirectoryName(typeof(Skin).Assembly.Location), "skin");
		}
	}

	public static class FocusHelper
	{
		public static void Focus(UIElement element)
		{
			Keyboard.Focus(element);
		}
	}
}
