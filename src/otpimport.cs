using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QlClr.Otp;
using QlClr.Otp.Rsa;
using QlClr.Otp.Hotp;
using System.Windows.Interop;
using System.IO;

namespace OtpAsm
{
	public partial class OtpImport : UserControl, ControlCenter.IPage, INotifyPropertyChanged
	{
		// Common commands
		public static readonly ICommand ImportTokenCmd = new RoutedCommand("ImportToken", typeof(OtpAsm.Otp));

		// Cached module info
		private ModuleInfoData _mid;

		// Value of the current password protection status (only used for RSA)
		private bool _passwordProtected;

		// Behind selector for the Multiple tokens (selector only shows if there are more than 1 tokens)
		private bool _singleToken;

		// Token preview data
		private TokenPreviewInfoData _tpid;

		// Current selected module info
		private ModuleInfo _selectedModuleInfo;

		public OtpImport()
		{
			// The named controls exist only after InitializeComponent.
			InitializeComponent();

			// Bind to commands
			CommandBindings.Add(new CommandBinding(ImportTokenCmd, OnImport, CanImport));
		}

		// Event bubbling, the UserControl is really the owner
		private void OnImport(object sender, RoutedEventArgs e)
		{
			// Any throw lands in the error box below, including a failed UInt64.Parse of the
			// sequence or a failure in the token creator. In that case the fields keep their
			// values.
			try {
				// Now query for command source
				ControlCenter.DataSource ds = (ControlCenter.DataSource)DataContext;

				// Get a hold of the TokenCreator
				TokenCreator tc = ds.IdentifiedUser.OtpTokenCreator;

				// We have a new token here
				Token nt = null;

				// Selected module
				ModuleInfo mi = moduleSelector.SelectedItem as ModuleInfo;

				// With module info, figure out the type of import
				Module m = mi.OtpModule;

				// Options for token are fixed
				string name = tokenName.Text;

				// Import either from RSA files or OATH
				if (IsRsaImport)
				{
					// Ctkip or SDTID
					bool ctkip = importFromWeb.IsChecked == true;

					// SDTID file or URI
					string source = ctkip ? serverUrl.Text : rsaFile.Text;

					// Password or activation code
					string password = ctkip ? activationCode.Password : rsaFilePassword.Password;

					// We don't have a serial number by default
					string serial = "";

					// Grab the serial number from the selector if applicable
					if (AreMultipleTokens)
					{
						// Cast to token preview
						TokenPreviewInfo tpi = multipleTokenSelector.SelectedItem as TokenPreviewInfo;

						// If it is a valid selection, use the serial as filter
						if (tpi != null)
							serial = tpi.SerialNumber;
					}

					// Delete SDTID file after importation
					bool deleteSdtid = ControlCenter.InfraTools.GetPolicy<int>("DoNotDeleteSdtid", 0) == 0;

					// Perform actual import.., Creator will throw in case of failure..
					ControlCenter.WaitWindow.WaitFor((s2, e2) =>
					{
						// nt is checked right after WaitFor returns, so the lambda must have run
						// by then. serial stays empty unless a token was picked from a multi-token
						// file. deleteSdtid is true unless the DoNotDeleteSdtid policy is nonzero.
						nt = tc.ImportRsaSecurid(m, name, ctkip, source, password, serial, deleteSdtid);
					}, null);
				}
				// It is an OATH token.. Grab the info from the plain fields
				else if (IsOathImport)
				{
					// Load seed value from plain text
					string seed = oathSecret.Text;

					// Cast to UInt64
					ulong seqNr = UInt64.Parse(oathSequence.Text);

					// Perform actual import.., Creator will throw in case of failure..
					ControlCenter.WaitWindow.WaitFor((s2, e2) =>
					{
						nt = tc.ImportOath(m, name, seed, seqNr);
					}, null);
				}

				// Proceed if we're good..
				if (nt != null)
				{
					// Store actual token..
					ds.IdentifiedUser.AddOtpToken(nt);

					// Autoexport if desired
					if (ControlCenter.MainWindow.AutoExportUser.CanExecute(null))
						ControlCenter.MainWindow.AutoExportUser.Execute(null);

					// CustomAction this system to let the OtpManage add it automatically
					ControlCenter.IPage tm = ds.GetPage("OtpManage");
					// The fields are cleared only when the OtpManage page exists. Otherwise the
					// token is still stored, but the form keeps its input.
					if (tm != null)
					{
						// Clear fields before switching
						tokenName.Clear();
						// Clearing rsaFile raises OnTextChanged, which takes its missing-file
						// branch and resets the protection flag and the token preview.
						rsaFile.Clear();
						rsaFilePassword.Clear();
						serverUrl.Clear();
						activationCode.Clear();
						oathSecret.Clear();
						oathSequence.Clear();

						// Switch page
						ds.CurrentPage = tm;

						// Notify token add
						tm.CustomAction(String.Format("TokenAdded:{0}", nt.Name));
					}
				}
			}
			catch (Exception ex)
			{
				ControlCenter.InfraTools.ShowError(Application.Current.MainWindow, ex);
			}
		}

		// Compute if we're in a state where we can import the token..
		private void CanImport(object sender, CanExecuteRoutedEventArgs e)
		{
			// If anything throws, CanExecute keeps its default of false, so the import button
			// stays disabled.
			try
			{
				// No worky, unless everything is filled in
				bool ok = false;

				// If name not filled out, we won't do this..
				if (tokenName.Text.Length > 0)
				{
					// With RSA, we need more..
					if (IsRsaImport)
					{
						// Grab option from checkbox
						if (IsCtkip)
						{
							// URL and activation code..
							ok = serverUrl.Text.Length > 0 && activationCode.Password.Length > 0;
						}
						else
						{
							// Full file have been specified..
							if (rsaFile.Text.Length > 0)
							{
								// Either not password protected - OR - filled in
								if (!IsPasswordProtected || rsaFilePassword.Password.Length > 0)
								{
									// Either single token - OR - has position selected
									ok = !AreMultipleTokens || multipleTokenSelector.SelectedItem != null;
								}
							}
						}

					}
					else if (IsOathImport)
					{
						// With OATH, we got some more as well..
						ok = oathSecret.Text.Length > 0 && oathSequence.Text.Length > 0;
					}
				}

				// OK/Not OK
				e.CanExecute = ok;
			}
			catch (Exception)
			{
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
		public void LinkFired(Byte number)
		{
			return;
		}
		public bool IsChangePossible(ref Object page)
		{
			// Leaving this page is never blocked.
			return true;
		}
		public string GetName()
		{
			return ControlCenter.InfraTools.GetString("OtpImportName");
		}
		public string GetDescription()
		{
			return ControlCenter.InfraTools.GetString("OtpImportDescription");
		}
		public Array GetLinks()
		{
			return new string[10];
		}
		public BitmapSource GetIcon()
		{
			BitmapImage b = new BitmapImage();
			b.BeginInit();
			b.UriSource = new Uri(ControlCenter.Skin.GetSkinPath() + "/casectoi.png", UriKind.RelativeOrAbsolute);
			b.EndInit();
			return b;
		}
		public ControlCenter.PagePresenter GetPresenter()
		{
			return new ControlCenter.PagePresenter() { ChildPage = this };
		}
		public void Initialize(ControlCenter.DataSource ds)
		{
			DataContext = ds;
		}

		// Measurement
		public virtual double GetMaxHeight()
		{
			// Find out how much space we want..
			Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

			// Just return the height..
			return DesiredSize.Height;
		}
		/// <summary>
		/// Measuring against infinite space yields the size the page wants unconstrained.
		/// </summary>
		public virtual double GetMaxWidth()
		{
			// Find out how much space we want..
			Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

			// Just return the width..
			return DesiredSize.Width;
		}
		public virtual string GetId()
		{
			// Our own ID..
			return "OtpImport";
		}

		// Various activation notifiers
		public virtual void OnActivated(ControlCenter.IPage lastPage)
		{
			try
			{
				// Cast into DataSource
				ControlCenter.DataSource ds = (ControlCenter.DataSource)DataContext;

				// Set bottom info..
				ds.Instructions = String.Empty;
				// Builds entries of the form "/Name|PageId/" joined by "\r", with an extra "\r"
				// after the start page. When Applications will activate, its branch also supplies
				// the "/" that opens the Settings entry, giving
				// "/Apps|Applications/\r/Settings|Settings/". Otherwise only "/Settings|Settings/"
				// remains. If any GetPage call returns null, the catch leaves Links as it was.
				ds.Links =
					"/" + ds.GetPage("StartPage").GetName() + "|StartPage/" + "\r" + "\r" +
					"/" + ds.GetPage("Identity").GetName() + "|Identity/" + "\r" +
					"/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName()+"|Applications/"+"\r"+"/" : "") +
					ds.GetPage("Settings").GetName() + "|Settings/" + "\r" + "/" +
					ds.GetPage("Help").GetName() + "|Help/";
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// The page is offered only when some token module is installed.
		/// </summary>
		public virtual bool WillActivate()
		{
			// If any of the modules are installed, return true..
			return Module.IsSomeAvailable();
		}
		public virtual void CustomAction(string param)
		{
			return;
		}
		public virtual bool IsAvailable()
		{
			return true;
		}

		// Indicates we're currently doing RSA import
		public bool IsRsaImport
		{
			get
			{
				ModuleInfo mi = moduleSelector.SelectedItem as ModuleInfo;
				// With no selection, neither import kind is active, so OnImport does nothing and
				// CanImport stays false.
				return mi != null && mi.Type == ModuleType.Rsa;
			}
		}

		// Indicates we're currently doing OATH import
		public bool IsOathImport
		{
			get
			{
				ModuleInfo mi = moduleSelector.SelectedItem as ModuleInfo;
				return mi != null && mi.Type == ModuleType.Oath;
			}
		}

		public bool IsPasswordProtected
		{
			get
			{
				return _passwordProtected;
			}
			set
			{
				// Trigger property change
				_passwordProtected = value;
				// The password box binds its IsEnabled to this value.
				OnPropertyChanged("IsPasswordProtected");
			}
		}

		public bool AreMultipleTokens
		{
			get
			{
				// The token selector shows, and a selection is required, only for more than one
				// token.
				return _tpid != null && _tpid.Count > 1;
			}
		}

		// There is more than one module installed, allow for selection
		public bool IsModuleSelectionNeeded
		{
			get
			{
				// With a single module the selector is hidden, but OnLoaded still selects it.
				return moduleSelector.Items.Count > 1;
			}
		}

		// Indicate is we allow CTKIP registration.. Depends on enterprise policy..
		public bool IsCtkipEnabled
		{
			get
			{
				// The default of 1 keeps CTKIP disabled unless the policy is explicitly 0. The
				// XAML binding is OneTime, so a later policy change is not seen by this page.
				return ControlCenter.InfraTools.GetPolicy<int>("NoCtkip", 1) == 0;
			}
		}

		// Returns current ctkip selection state..
		public bool IsCtkip
		{
			get
			{
				// IsChecked is nullable. Comparing with true treats null as unchecked.
				return importFromWeb.IsChecked == true;
			}
		}

		// Wrapper for the TokenPreview info data - Useful for filling into the form..
		public TokenPreviewInfoData TokenPreview
		{
			get
			{
				return _tpid;
			}
			set
			{
				// Store updated version, trigger update
				_tpid = value;

				// Update local flag
				_singleToken = _tpid.Count == 1;

				// Notify changes
				OnPropertyChanged("TokenPreview");
				// AreMultipleTokens is derived from _tpid, so it has to be announced along with
				// TokenPreview.
				OnPropertyChanged("AreMultipleTokens");
			}
		}

		// Browse for an actual file name
		private void OnBrowse(object sender, RoutedEventArgs e)
		{
			try
			{
				// Open a dialog
				System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
				ofd.CheckFileExists = true;
				ofd.Filter = ControlCenter.InfraTools.GetString("OtpFilterSdtid");
				ofd.DefaultExt = ".sdtid";
				ofd.ValidateNames = true;

				// If the dialog succeedes..
				if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					// Put the filename into current file..
					rsaFile.Text = ofd.FileName;

					// Update left over fields
					if (IsPasswordProtected)
					{
						// Setting rsaFile.Text raises OnTextChanged, which refreshes the flags
						// tested here for the newly chosen file.
						rsaFilePassword.Clear();
						rsaFilePassword.Focus();
					}
					else if (AreMultipleTokens)
					{
						// Preselecting the first token meets the selection requirement in
						// CanImport.
						multipleTokenSelector.SelectedIndex = 0;
						multipleTokenSelector.Focus();
					}
				}
			}
			catch (Exception ex)
			{
				ControlCenter.InfraTools.ShowError(Application.Current.MainWindow, ex);
			}
		}

		// Generate a random seed, filling into the seed value..
		private void OnGenerate(object sender, RoutedEventArgs e)
		{
			try
			{
				// Generate very simple seed
				oathSecret.Text = new OathHelper().GenerateSeed();
			}
			catch (Exception ex)
			{
				ControlCenter.InfraTools.ShowError(Application.Current.MainWindow, ex);
			}
		}

		// Update information when module selection changes
		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Notify changes
			OnPropertyChanged("IsRsaImport");
			// The RSA and OATH panels bind their visibility to these properties.
			OnPropertyChanged("IsOathImport");

			// Update this as well..
			_selectedModuleInfo = moduleSelector.SelectedItem as ModuleInfo;

			// Select all and focus on the field..
			tokenName.SelectAll();
			tokenName.Focus();
		}

		// Numeric boxes are limited..
		private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Run default handler first..
			base.OnPreviewTextInput(e);

			// Just fire this event if the box only gets digits..
			foreach (char c in e.Text)
				if (!Char.IsDigit(c))
					e.Handled = true;
		}

		// Populate install modules when the page activates
		private void OnLoaded(object sender,RoutedEventArgs e)
		{
			// Clean out some fields..
			_passwordProtected = false;
			_tpid = new TokenPreviewInfoData();
			_singleToken = false;

			// Cached info data..
			_mid = moduleSelector.ItemsSource as ModuleInfoData;
			// _mid is the Modules resource declared in the XAML. Loaded can fire more than once,
			// so clearing first keeps modules from being listed twice.
			_mid.Clear();

			// Set up filter, grab any kind of module..
			ModuleFilter mf = new ModuleFilter(ModuleType.Unknown, ModuleStorageType.Unknown, true, true);

			// List up those modules..
			List<Module> mods = Module.ListModules(mf);

			// Pass sorting rule to function call
			mods.Sort(delegate(Module x, Module y) { return (int)(x.Priority - y.Priority); });

			// Explode them as well
			foreach (Module m in mods)
				_mid.Add(new ModuleInfo(m));

			// Notify that we have a selector or not
			OnPropertyChanged("IsModuleSelectionNeeded");

			// Pre-selection..
			if (moduleSelector.Items.Count > 0)
				moduleSelector.SelectedIndex = 0;


		}

		// To autofill field we need the textChange - As the file field changes, we need
		// to see which password protection is on it as well..
		private void OnTextChanged(object sender, TextChangedEventArgs e)
		{
			// Extract file name
			string file = rsaFile.Text;

			// Check if this is existing file..
			if (System.IO.File.Exists(file))
			{
				// Extract password
				string pwd = rsaFilePassword.Password;
				
				// Wait for it..
				ControlCenter.WaitWindow.WaitFor((s2, e2) =>
				{
					// Refresh password protection status
					RefreshPasswordProtected(file);

					// Refresh token preview
					RefreshTokenPreview(file, pwd);

				}, null);
			}
			else
			{
				// Default to no password protection..
				IsPasswordProtected = false;
				// The empty collection clears the selector and lets the password box refresh it.
				TokenPreview = new TokenPreviewInfoData();
			}
		}

		// Password changes when used as selector..
		private void OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			// Do we really need another preview..?
			if (!AreMultipleTokens && !_singleToken)
			{
				RefreshTokenPreview(rsaFile.Text, rsaFilePassword.Password);
			}
		}

		// Focus on tokenName whenever the page becomes visible..
		private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
		{
			ControlCenter.FocusHelper.Focus(tokenName);
		}

		// Helper to find if current selectio greyes out the password protection
		// Will always set value, in case a message box appear..
		private void RefreshPasswordProtected(string fileName)
		{
			// Any failure is treated as an unprotected file, so the password box is disabled.
			try
			{
				// Report protection status..
				IsPasswordProtected = SdtidHelper.IsSdtidPasswordProtected(fileName);
			}
			catch (Exception)
			{
				// Just default to no password protection..
				IsPasswordProtected = false;
			}
		}

		// Helper to refresh the displayed token previews..
		private void RefreshTokenPreview(string fileName, string filePassword)
		{
			// Assemble data array..
			TokenPreviewInfoData tpid = new TokenPreviewInfoData();
			// Any failure, including a wrong password or a null _selectedModuleInfo, leaves the
			// preview empty, which hides the token selector.
			try
			{
				// Extract serial numbers..
				// Support passwords, in case it's password protected SDTIDs..
				List<SdtidTokenInfo> snrs = SdtidHelper.GetSdtidTokenInfo(fileName, filePassword);

				// Add each serial to the list..
				foreach (SdtidTokenInfo snr in snrs)
					tpid.Add(new TokenPreviewInfo(snr.mSerialNr,snr.mUserName,_selectedModuleInfo.Icon16));
			}
			catch (Exception)
			{
				// Any error, we just empty the display..
			}

			// Make sure we store the DisplayEntity..
			TokenPreview = tpid;
		}
	}

	// Non-modal wrapper for module information
	public class ModuleInfo
	{
		private Module _module;

		// Our constructor, store the module..
		public ModuleInfo(Module module)
		{
			_module = module;
		}

		// Grab the underlying module
		public Module OtpModule
		{
			get
			{
				return _module;
			}
		}

		public string Name
		{
			get
			{
				return _module.Name;
			}
		}
		public string Description
		{
			get
			{
				return _module.Description;
			}
		}

		// Exactly 16x16 information..
		public BitmapSource Icon16
		{
			get
			{
				return GetIcon(16);
			}
		}

		// Exactly 32x32 information..
		public BitmapSource Icon32
		{
			get
			{
				return GetIcon(32);
			}
		}

		// Exactly 48x48 information..
		public BitmapSource Icon48
		{
			get
			{
				return GetIcon(48);
			}
		}

		// Private implementation to see if we can grab the biggest semi-close icon..
		private BitmapSource GetIcon(int size)
		{
			// Requests up to 16 use Icon16, up to 32 use Icon32, and anything larger uses Icon48.
			// For example, 20 gives Icon32. The result is frozen so it can be shared across
			// threads.
			IntPtr ih;
			if (size <= 16)
				ih = _module.Icon16;
			else if (size <= 32)
				ih = _module.Icon32;
			else
				ih = _module.Icon48;

			// Grab the actual bitmap
			BitmapSource bs = Imaging.CreateBitmapSourceFromHIcon(ih, Int32Rect.Empty, null);

			// Freeze it..
			if (bs != null)
				bs.Freeze();

			// Return what we have..
			return bs;
		}

		// Template type of this module
		public ModuleType Type
		{
			get
			{
				return _module.Type;
			}
		}
	}

	// Store an entire collection of module information..
	public class ModuleInfoData : ObservableCollection<ModuleInfo>
	{
		public ModuleInfoData()
		{
		}
	}

	// Token preview container
	public class TokenPreviewInfo
	{
		private string _serial;
		private string _username;
		private BitmapSource _icon;

		public TokenPreviewInfo(string serial, string username, BitmapSource icon)
		{
			_serial = serial;
			_username = username;
			_icon = icon;
		}

		// List of properties
		public string SerialNumber
		{
			get
			{
				return _serial;
			}
		}
		public string UserName
		{
			get
			{
				return _username;
			}
		}
		public BitmapSource Icon
		{
			get
			{
				return _icon;
			}
		}
	}

	// Helper class..
	public class TokenPreviewInfoData : ObservableCollection<TokenPreviewInfo>
	{
		public TokenPreviewInfoData()
		{
		}
	}
}
