/*
 * A modal picker that lets the user choose a certificate or key from one of several sources, each
 * on its own tab: the user and machine certificate stores, a PFX file, PEM or PPK key files, and
 * pasted or loaded public or SSH keys. Store and certificate lists come from a CertificateProvider
 * that reports back through this form's IKeyImportSink callbacks, which fill the storeNames and
 * entries buffers that LoadStores and FillCertificates read. Picking a store in a combo opens it
 * and refills its list, and the first row is then selected automatically. Every path ends by
 * setting the shared selected handle and enabling OK and Clear. SetSelectedEntry runs this in
 * reverse, moving to the right tab and restoring an earlier choice.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Windows.Forms;

namespace Iot.Messaging {
  internal class CertificateSelectorForm : Form, IKeyImportSink {
    private static IFormatProvider formatProvider = CultureInfo.InvariantCulture;

    protected CheckBox ShowPasswordCheckBox;
    protected Button CancelSelectionButton;
    protected Button OkButton;
    protected Button ClearButton;
    protected TabControl SourceTabs;
    protected TabPage SystemStoreTab;
    protected TabPage UserStoreTab;
    protected TabPage PfxFileTab;
    protected TabPage PemTab;
    protected TabPage PpkTab;
    protected TabPage PublicKeyTab;
    protected TabPage SshKeyTab;
    protected GroupBox SystemStoreGroup;
    protected GroupBox CertificatesGroup;
    protected ComboBox SystemStoreCombo;
    protected ListView SystemCertificatesList;
    protected ColumnHeader SystemIssuedToHeader;
    protected ColumnHeader SystemIssuedByHeader;
    protected ColumnHeader SystemExpirationHeader;
    protected GroupBox UserCertificatesGroup;
    protected ListView UserCertificatesList;
    protected ColumnHeader UserIssuedToHeader;
    protected ColumnHeader UserIssuedByHeader;
    protected ColumnHeader UserExpirationHeader;
    protected GroupBox UserStoreGroup;
    protected ComboBox UserStoreCombo;
    protected GroupBox UserAccountGroup;
    protected GroupBox PfxCertificatesGroup;
    protected ListView PfxCertificatesList;
    protected ColumnHeader PfxIssuedToHeader;
    protected ColumnHeader PfxIssuedByHeader;
    protected ColumnHeader PfxExpirationHeader;
    protected GroupBox PfxFileGroup;
    protected Button PfxOpenButton;
    protected GroupBox PemKeyGroup;
    protected TextBox PemKeyTextBox;
    protected GroupBox PpkKeyGroup;
    protected TextBox PpkKeyTextBox;
    protected TextBox PfxFileTextBox;
    protected GroupBox PublicKeyDataGroup;
    protected TextBox PublicKeyTextBox;
    protected GroupBox PublicKeyFileGroup;
    protected Button PublicKeyOpenButton;
    protected Button PublicKeyBrowseButton;
    protected TextBox PublicKeyFileTextBox;
    protected OpenFileDialog FileDialog;
    protected Label CurrentUserLabel;
    protected Button ChangeUserButton;
    protected Label PfxPasswordLabel;
    protected TextBox PfxPasswordTextBox;
    protected Label PfxFileLabel;
    protected GroupBox PemFileGroup;
    protected Label PemPasswordLabel;
    protected TextBox PemPasswordTextBox;
    protected Label PemFileLabel;
    protected Button PemOpenButton;
    protected TextBox PemFileTextBox;
    protected Button PemBrowseButton;
    protected GroupBox PpkFileGroup;
    protected Label PpkPasswordLabel;
    protected TextBox PpkPasswordTextBox;
    protected Label PpkFileLabel;
    protected Button PpkOpenButton;
    protected TextBox PpkFileTextBox;
    protected Button PpkBrowseButton;
    protected GroupBox SshKeyDataGroup;
    protected TextBox SshKeyTextBox;
    protected GroupBox SshKeyFileGroup;
    protected Button SshKeyOpenButton;
    protected Button SshKeyBrowseButton;
    protected TextBox SshKeyFileTextBox;

    private System.Resources.ResourceManager resources;

    /// <summary>
    /// Parses the provider's expiry text in exactly the form dd-MMM-yyyy HH:mm:ss with invariant
    /// culture, so month names must be English abbreviations. It shows the result as a short date
    /// in the current culture, and any other format throws FormatException out of FillCertificates.
    /// </summary>
    private static string FormatDate(string date) {
      return DateTime.ParseExact(date, "dd-MMM-yyyy HH:mm:ss", formatProvider).ToShortDateString();
    }

    // public
    public CertificateSelectorForm() : this(false) { }

    // private
    private CertificateHandle selected = null;
    /// <summary>
    /// The provider is created with this form as its callback target, so its list calls feed
    /// OnStore and OnCertificate. userManager handles switching the account that the user stores
    /// are read from.
    /// </summary>
    private CertificateProvider provider = null;
    private UserAccountManager userManager = null;
    /// <summary>
    /// Scratch buffer filled by OnCertificate during provider.ListCertificates. FillCertificates
    /// clears it before and after each listing.
    /// </summary>
    private ArrayList entries = new ArrayList();
    /// <summary>
    /// Scratch buffer filled by OnStore during a store listing. LoadStores clears it before and
    /// after use, so it is empty between calls.
    /// </summary>
    private ArrayList storeNames = new ArrayList();
    /// <summary>
    /// When true, certificates without a private key are dropped and the public-key and SSH tabs
    /// are removed.
    /// </summary>
    private bool privateKeyMode = false;

    // public
    public CertificateSelectorForm(bool privateKey) {
      // The flag is stored before anything else so that later steps in the constructor can read
      // it.
      privateKeyMode = privateKey;
      InitializeComponent();
      
      // The form is passed twice because it serves as both of the provider's callback arguments.
      provider = new CertificateProvider(this, this);
      userManager = new UserAccountManager();
      
      if (privateKeyMode) {
        Name = "PrivateKeySelectorForm";
        Text = "Select a Private Key";
        
        SourceTabs.TabPages.Remove(PublicKeyTab);
        SourceTabs.TabPages.Remove(SshKeyTab);
      }
      
      // The user store tab starts selected. The explicit OnTabChanged call below ensures its
      // stores load whether or not this assignment raised SelectedIndexChanged.
      SourceTabs.SelectedTab = UserStoreTab;
      
      OnTabChanged(null, null);
    }
    /// <summary>
    /// Builds and lays out every control and wires up their handlers. OK and Clear start disabled
    /// until something is selected.
    /// </summary>
    private void InitializeComponent() {
      CancelSelectionButton = new System.Windows.Forms.Button();
      OkButton = new System.Windows.Forms.Button();
      ClearButton = new System.Windows.Forms.Button();
      FileDialog = new System.Windows.Forms.OpenFileDialog();
      SourceTabs = new System.Windows.Forms.TabControl();
      UserStoreTab = new System.Windows.Forms.TabPage();
      UserAccountGroup = new System.Windows.Forms.GroupBox();
      CurrentUserLabel = new System.Windows.Forms.Label();
      ChangeUserButton = new System.Windows.Forms.Button();
      UserCertificatesGroup = new System.Windows.Forms.GroupBox();
      UserCertificatesList = new System.Windows.Forms.ListView();
      UserIssuedToHeader = new System.Windows.Forms.ColumnHeader();
      UserIssuedByHeader = new System.Windows.Forms.ColumnHeader();
      UserExpirationHeader = new System.Windows.Forms.ColumnHeader();
      UserStoreGroup = new System.Windows.Forms.GroupBox();
      UserStoreCombo = new System.Windows.Forms.ComboBox();
      SystemStoreTab = new System.Windows.Forms.TabPage();
      CertificatesGroup = new System.Windows.Forms.GroupBox();
      SystemCertificatesList = new System.Windows.Forms.ListView();
      SystemIssuedToHeader = new System.Windows.Forms.ColumnHeader();
      SystemIssuedByHeader = new System.Windows.Forms.ColumnHeader();
      SystemExpirationHeader = new System.Windows.Forms.ColumnHeader();
      SystemStoreGroup = new System.Windows.Forms.GroupBox();
      SystemStoreCombo = new System.Windows.Forms.ComboBox();
      PfxFileTab = new System.Windows.Forms.TabPage();
      PfxCertificatesGroup = new System.Windows.Forms.GroupBox();
      PfxCertificatesList = new System.Windows.Forms.ListView();
      PfxIssuedToHeader = new System.Windows.Forms.ColumnHeader();
      PfxIssuedByHeader = new System.Windows.Forms.ColumnHeader();
      PfxExpirationHeader = new System.Windows.Forms.ColumnHeader();
      PfxFileGroup = new System.Windows.Forms.GroupBox();
      ShowPasswordCheckBox = new System.Windows.Forms.CheckBox();
      PfxPasswordLabel = new System.Windows.Forms.Label();
      PfxFileTextBox = new System.Windows.Forms.TextBox();
      PfxPasswordTextBox = new System.Windows.Forms.TextBox();
      PfxOpenButton = new System.Windows.Forms.Button();
      PfxFileLabel = new System.Windows.Forms.Label();
      PemTab = new System.Windows.Forms.TabPage();
      PemFileGroup = new System.Windows.Forms.GroupBox();
      PemPasswordLabel = new System.Windows.Forms.Label();
      PemPasswordTextBox = new System.Windows.Forms.TextBox();
      PemFileLabel = new System.Windows.Forms.Label();
      PemOpenButton = new System.Windows.Forms.Button();
      PemFileTextBox = new System.Windows.Forms.TextBox();
      PemBrowseButton = new System.Windows.Forms.Button();
      PemKeyGroup = new System.Windows.Forms.GroupBox();
      PemKeyTextBox = new System.Windows.Forms.TextBox();
      PpkTab = new System.Windows.Forms.TabPage();
      PpkFileGroup = new System.Windows.Forms.GroupBox();
      PpkPasswordLabel = new System.Windows.Forms.Label();
      PpkPasswordTextBox = new System.Windows.Forms.TextBox();
      PpkFileLabel = new System.Windows.Forms.Label();
      PpkOpenButton = new System.Windows.Forms.Button();
      PpkFileTextBox = new System.Windows.Forms.TextBox();
      PpkBrowseButton = new System.Windows.Forms.Button();
      PpkKeyGroup = new System.Windows.Forms.GroupBox();
      PpkKeyTextBox = new System.Windows.Forms.TextBox();
      PublicKeyTab = new System.Windows.Forms.TabPage();
      PublicKeyDataGroup = new System.Windows.Forms.GroupBox();
      PublicKeyTextBox = new System.Windows.Forms.TextBox();
      PublicKeyFileGroup = new System.Windows.Forms.GroupBox();
      PublicKeyOpenButton = new System.Windows.Forms.Button();
      PublicKeyFileTextBox = new System.Windows.Forms.TextBox();
      PublicKeyBrowseButton = new System.Windows.Forms.Button();
      SshKeyTab = new System.Windows.Forms.TabPage();
      SshKeyDataGroup = new System.Windows.Forms.GroupBox();
      SshKeyTextBox = new System.Windows.Forms.TextBox();
      SshKeyFileGroup = new System.Windows.Forms.GroupBox();
      SshKeyOpenButton = new System.Windows.Forms.Button();
      SshKeyFileTextBox = new System.Windows.Forms.TextBox();
      SshKeyBrowseButton = new System.Windows.Forms.Button();
      SourceTabs.SuspendLayout();
      UserStoreTab.SuspendLayout();
      UserAccountGroup.SuspendLayout();
      UserCertificatesGroup.SuspendLayout();
      UserStoreGroup.SuspendLayout();
      SystemStoreTab.SuspendLayout();
      CertificatesGroup.SuspendLayout();
      SystemStoreGroup.SuspendLayout();
      PfxFileTab.SuspendLayout();
      PfxCertificatesGroup.SuspendLayout();
      PfxFileGroup.SuspendLayout();
      PemTab.SuspendLayout();
      PemFileGroup.SuspendLayout();
      PemKeyGroup.SuspendLayout();
      PpkTab.SuspendLayout();
      PpkFileGroup.SuspendLayout();
      PpkKeyGroup.SuspendLayout();
      PublicKeyTab.SuspendLayout();
      PublicKeyDataGroup.SuspendLayout();
      PublicKeyFileGroup.SuspendLayout();
      SshKeyTab.SuspendLayout();
      SshKeyDataGroup.SuspendLayout();
      SuspendLayout();
      CancelSelectionButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      CancelSelectionButton.DialogResult = DialogResult.Cancel;
      CancelSelectionButton.Location = new System.Drawing.Point(525, 334);
      CancelSelectionButton.Name = "p";
      CancelSelectionButton.Size = new System.Drawing.Size(75, 23);
      CancelSelectionButton.TabIndex = 6;
      CancelSelectionButton.Text = "Cancel";
      OkButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      OkButton.DialogResult = DialogResult.OK;
      OkButton.Location = new System.Drawing.Point(444, 334);
      OkButton.Name = "h";
      OkButton.Size = new System.Drawing.Size(75, 23);
      OkButton.TabIndex = 5;
      OkButton.Text = "OK";
      OkButton.Enabled = false;
      ClearButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      ClearButton.Location = new System.Drawing.Point(12, 334);
      ClearButton.Name = "j";
      ClearButton.Size = new System.Drawing.Size(75, 23);
      ClearButton.TabIndex = 6;
      ClearButton.Text = "Clear";
      ClearButton.Click += new EventHandler(OnClearClick);
      ClearButton.Enabled = false;
      SourceTabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      SourceTabs.Controls.Add(SystemStoreTab);
      SourceTabs.Controls.Add(UserStoreTab);
      SourceTabs.Controls.Add(PfxFileTab);
      SourceTabs.Controls.Add(PemTab);
      SourceTabs.Controls.Add(PpkTab);
      SourceTabs.Controls.Add(PublicKeyTab);
      SourceTabs.Controls.Add(SshKeyTab);
      SourceTabs.Location = new System.Drawing.Point(12, 12);
      SourceTabs.Name = "X";
      SourceTabs.SelectedIndex = 0;
      SourceTabs.Size = new System.Drawing.Size(588, 316);
      SourceTabs.TabIndex = 7;
      SourceTabs.SelectedIndexChanged += new EventHandler(OnTabChanged);
      SystemStoreTab.Controls.Add(CertificatesGroup);
      SystemStoreTab.Controls.Add(SystemStoreGroup);
      SystemStoreTab.Location = new System.Drawing.Point(4, 22);
      SystemStoreTab.Name = "Y";
      SystemStoreTab.Size = new System.Drawing.Size(580, 290);
      SystemStoreTab.TabIndex = 0;
      SystemStoreTab.Text = "System Store";
      CertificatesGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      CertificatesGroup.Controls.Add(SystemCertificatesList);
      CertificatesGroup.Location = new System.Drawing.Point(3, 55);
      CertificatesGroup.Name = "G";
      CertificatesGroup.Size = new System.Drawing.Size(574, 232);
      CertificatesGroup.TabIndex = 1;
      CertificatesGroup.TabStop = false;
      CertificatesGroup.Text = "Certificates";
      SystemCertificatesList.AllowColumnReorder = true;
      SystemCertificatesList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

      System.Windows.Forms.ListView.ColumnHeaderCollection systemColumns = SystemCertificatesList.Columns;
      ColumnHeader[] headers = new ColumnHeader[3];
      headers[0] = SystemIssuedToHeader;
      headers[1] = SystemIssuedByHeader;
      headers[2] = SystemExpirationHeader;
      systemColumns.AddRange(headers);
      SystemCertificatesList.Location = new System.Drawing.Point(6, 19);
      SystemCertificatesList.Name = "E";
      SystemCertificatesList.MultiSelect = false;
      SystemCertificatesList.HideSelection = false;
      SystemCertificatesList.FullRowSelect = true;
      SystemCertificatesList.Size = new System.Drawing.Size(562, 207);
      SystemCertificatesList.TabIndex = 0;
      SystemCertificatesList.View = View.Details;
      SystemCertificatesList.Click += new EventHandler(OnCertificateClick);
      SystemIssuedToHeader.Text = "Issued To";
      SystemIssuedToHeader.Width = 204;
      SystemIssuedByHeader.Text = "Issued By";
      SystemIssuedByHeader.Width = 204;
      SystemExpirationHeader.Text = "Expiration Date";
      SystemExpirationHeader.Width = 150;
      SystemStoreGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      SystemStoreGroup.Controls.Add(SystemStoreCombo);
      SystemStoreGroup.Location = new System.Drawing.Point(3, 3);
      SystemStoreGroup.Name = "C";
      SystemStoreGroup.Size = new System.Drawing.Size(574, 46);
      SystemStoreGroup.TabIndex = 0;
      SystemStoreGroup.TabStop = false;
      SystemStoreGroup.Text = "Store";
      SystemStoreCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      SystemStoreCombo.Location = new System.Drawing.Point(6, 19);
      SystemStoreCombo.Name = "U";
      SystemStoreCombo.Size = new System.Drawing.Size(562, 21);
      SystemStoreCombo.TabIndex = 0;
      SystemStoreCombo.SelectedIndexChanged += new EventHandler(this.OnSystemStoreChanged);
      UserStoreTab.Controls.Add(UserAccountGroup);
      UserStoreTab.Controls.Add(UserCertificatesGroup);
      UserStoreTab.Controls.Add(UserStoreGroup);
      UserStoreTab.Location = new System.Drawing.Point(4, 22);
      UserStoreTab.Name = "O";
      UserStoreTab.Size = new System.Drawing.Size(580, 290);
      UserStoreTab.TabIndex = 1;
      UserStoreTab.Text = "User Store";
      UserAccountGroup.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      UserAccountGroup.Controls.Add(CurrentUserLabel);
      UserAccountGroup.Controls.Add(ChangeUserButton);
      UserAccountGroup.Location = new System.Drawing.Point(329, 3);
      UserAccountGroup.Name = "Fv";
      UserAccountGroup.Size = new System.Drawing.Size(248, 46);
      UserAccountGroup.TabIndex = 1;
      UserAccountGroup.TabStop = false;
      UserAccountGroup.Text = "User Account";
      CurrentUserLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      CurrentUserLabel.Location = new System.Drawing.Point(6, 22);
      CurrentUserLabel.Name = "DF";
      CurrentUserLabel.Size = new System.Drawing.Size(155, 18);
      CurrentUserLabel.TabIndex = 0;
      CurrentUserLabel.Text = "Current User";
      ChangeUserButton.Location = new System.Drawing.Point(167, 17);
      ChangeUserButton.Name = "DD";
      ChangeUserButton.Size = new System.Drawing.Size(75, 23);
      ChangeUserButton.TabIndex = 1;
      ChangeUserButton.Text = "Change...";
      ChangeUserButton.Click += new EventHandler(OnChangeUserClick);
      UserCertificatesGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      UserCertificatesGroup.Controls.Add(UserCertificatesList);
      UserCertificatesGroup.Location = new System.Drawing.Point(3, 55);
      UserCertificatesGroup.Name = "FT";
      UserCertificatesGroup.Size = new System.Drawing.Size(574, 232);
      UserCertificatesGroup.TabIndex = 2;
      UserCertificatesGroup.TabStop = false;
      UserCertificatesGroup.Text = "Certificates";
      UserCertificatesList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

      System.Windows.Forms.ListView.ColumnHeaderCollection userColumns = UserCertificatesList.Columns;
      headers = new ColumnHeader[3];
      headers[0] = UserIssuedToHeader;
      headers[1] = UserIssuedByHeader;
      headers[2] = UserExpirationHeader;
      userColumns.AddRange(headers);
      UserCertificatesList.Location = new System.Drawing.Point(6, 19);
      UserCertificatesList.Name = "FF";
      UserCertificatesList.MultiSelect = false;
      UserCertificatesList.HideSelection = false;
      UserCertificatesList.FullRowSelect = true;
      UserCertificatesList.Size = new System.Drawing.Size(562, 207);
      UserCertificatesList.TabIndex = 0;
      UserCertificatesList.View = View.Details;
      UserCertificatesList.Click += new EventHandler(OnCertificateClick);
      UserIssuedToHeader.Text = "Issued To";
      UserIssuedToHeader.Width = 204;
      UserIssuedByHeader.Text = "Issued By";
      UserIssuedByHeader.Width = 204;
      UserExpirationHeader.Text = "Expiration Date";
      UserExpirationHeader.Width = 150;
      UserStoreGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      UserStoreGroup.Controls.Add(UserStoreCombo);
      UserStoreGroup.Location = new System.Drawing.Point(3, 3);
      UserStoreGroup.Name = "FS";
      UserStoreGroup.Size = new System.Drawing.Size(320, 46);
      UserStoreGroup.TabIndex = 0;
      UserStoreGroup.TabStop = false;
      UserStoreGroup.Text = "Store";
      UserStoreCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      UserStoreCombo.Location = new System.Drawing.Point(6, 19);
      UserStoreCombo.Name = "Fk";
      UserStoreCombo.Size = new System.Drawing.Size(308, 21);
      UserStoreCombo.TabIndex = 0;
      UserStoreCombo.SelectedIndexChanged += new EventHandler(OnUserStoreChanged);
      PfxFileTab.Controls.Add(PfxCertificatesGroup);
      PfxFileTab.Controls.Add(PfxFileGroup);
      PfxFileTab.Location = new System.Drawing.Point(4, 22);
      PfxFileTab.Name = "a";
      PfxFileTab.Size = new System.Drawing.Size(580, 290);
      PfxFileTab.TabIndex = 2;
      PfxFileTab.Text = "PFX File";
      PfxCertificatesGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      PfxCertificatesGroup.Controls.Add(PfxCertificatesList);
      PfxCertificatesGroup.Location = new System.Drawing.Point(3, 83);
      PfxCertificatesGroup.Name = "Fp";
      PfxCertificatesGroup.Size = new System.Drawing.Size(574, 204);
      PfxCertificatesGroup.TabIndex = 1;
      PfxCertificatesGroup.TabStop = false;
      PfxCertificatesGroup.Text = "Certificates";
      PfxCertificatesList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

      System.Windows.Forms.ListView.ColumnHeaderCollection pfxColumns = PfxCertificatesList.Columns;
      headers = new ColumnHeader[3];
      headers[0] = PfxIssuedToHeader;
      headers[1] = PfxIssuedByHeader;
      headers[2] = PfxExpirationHeader;
      pfxColumns.AddRange(headers);
      PfxCertificatesList.Location = new System.Drawing.Point(6, 19);
      PfxCertificatesList.Name = "Fh";
      PfxCertificatesList.MultiSelect = false;
      PfxCertificatesList.HideSelection = false;
      PfxCertificatesList.FullRowSelect = true;
      PfxCertificatesList.Size = new System.Drawing.Size(562, 179);
      PfxCertificatesList.TabIndex = 0;
      PfxCertificatesList.View = View.Details;
      PfxCertificatesList.Click += new EventHandler(OnCertificateClick);
      PfxIssuedToHeader.Text = "Issued To";
      PfxIssuedToHeader.Width = 204;
      PfxIssuedByHeader.Text = "Issued By";
      PfxIssuedByHeader.Width = 204;
      PfxExpirationHeader.Text = "Expiration Date";
      PfxExpirationHeader.Width = 150;
      PfxFileGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      PfxFileGroup.Controls.Add(ShowPasswordCheckBox);
      PfxFileGroup.Controls.Add(PfxPasswordLabel);
      PfxFileGroup.Controls.Add(PfxFileTextBox);
      PfxFileGroup.Controls.Add(PfxPasswordTextBox);
      PfxFileGroup.Controls.Add(PfxOpenButton);
      PfxFileGroup.Controls.Add(PfxFileLabel);
      PfxFileGroup.Location = new System.Drawing.Point(3, 3);
      PfxFileGroup.Name = "FO";
      PfxFileGroup.Size = new System.Drawing.Size(574, 74);
      PfxFileGroup.TabIndex = 0;
      PfxFileGroup.TabStop = false;
      PfxFileGroup.Text = "PFX File";
      ShowPasswordCheckBox.AutoSize = true;
      ShowPasswordCheckBox.Location = new System.Drawing.Point(466, 49);
      ShowPasswordCheckBox.Name = "F";
      ShowPasswordCheckBox.Size = new System.Drawing.Size(102, 17);
      ShowPasswordCheckBox.TabIndex = 5;
      ShowPasswordCheckBox.Text = "Show Password";
      ShowPasswordCheckBox.UseVisualStyleBackColor = true;
      ShowPasswordCheckBox.CheckedChanged += new EventHandler(OnShowPasswordChanged);
      PfxPasswordLabel.Location = new System.Drawing.Point(6, 50);
      PfxPasswordLabel.Name = "DB";
      PfxPasswordLabel.Size = new System.Drawing.Size(120, 13);
      PfxPasswordLabel.TabIndex = 3;
      PfxPasswordLabel.Text = "Password (Optional):";
      PfxFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      PfxFileTextBox.Location = new System.Drawing.Point(132, 18);
      PfxFileTextBox.Name = "FC";
      PfxFileTextBox.Size = new System.Drawing.Size(328, 20);
      PfxFileTextBox.TabIndex = 1;
      PfxPasswordTextBox.Location = new System.Drawing.Point(132, 47);
      PfxPasswordTextBox.Name = "DQ";
      PfxPasswordTextBox.Size = new System.Drawing.Size(328, 20);
      PfxPasswordTextBox.TabIndex = 4;
      PfxPasswordTextBox.UseSystemPasswordChar = true;
      PfxOpenButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      PfxOpenButton.Location = new System.Drawing.Point(466, 16);
      PfxOpenButton.Name = "Fa";
      PfxOpenButton.Size = new System.Drawing.Size(75, 23);
      PfxOpenButton.TabIndex = 2;
      PfxOpenButton.Text = "Open";
      PfxOpenButton.Click += new EventHandler(OnBrowseClick);
      PfxFileLabel.Location = new System.Drawing.Point(6, 21);
      PfxFileLabel.Name = "DS";
      PfxFileLabel.Size = new System.Drawing.Size(120, 13);
      PfxFileLabel.TabIndex = 0;
      PfxFileLabel.Text = "PFX File Location:";
      PemTab.Controls.Add(PemFileGroup);
      PemTab.Controls.Add(PemKeyGroup);
      PemTab.Location = new System.Drawing.Point(4, 22);
      PemTab.Name = "W";
      PemTab.Size = new System.Drawing.Size(580, 290);
      PemTab.TabIndex = 3;
      PemTab.Text = "PEM";
      PemFileGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      PemFileGroup.Controls.Add(PemPasswordLabel);
      PemFileGroup.Controls.Add(PemPasswordTextBox);
      PemFileGroup.Controls.Add(PemFileLabel);
      PemFileGroup.Controls.Add(PemOpenButton);
      PemFileGroup.Controls.Add(PemFileTextBox);
      PemFileGroup.Controls.Add(PemBrowseButton);
      PemFileGroup.Location = new System.Drawing.Point(3, 3);
      PemFileGroup.Name = "Dk";
      PemFileGroup.Size = new System.Drawing.Size(574, 74);
      PemFileGroup.TabIndex = 0;
      PemFileGroup.TabStop = false;
      PemFileGroup.Text = "PEM File";
      PemPasswordLabel.Location = new System.Drawing.Point(6, 50);
      PemPasswordLabel.Name = "Dv";
      PemPasswordLabel.Size = new System.Drawing.Size(120, 13);
      PemPasswordLabel.TabIndex = 3;
      PemPasswordLabel.Text = "Password (Optional):";
      PemPasswordTextBox.Location = new System.Drawing.Point(132, 47);
      PemPasswordTextBox.Name = "Dp";
      PemPasswordTextBox.Size = new System.Drawing.Size(200, 20);
      PemPasswordTextBox.TabIndex = 4;
      PemPasswordTextBox.UseSystemPasswordChar = true;
      PemFileLabel.Location = new System.Drawing.Point(6, 21);
      PemFileLabel.Name = "Dh";
      PemFileLabel.Size = new System.Drawing.Size(120, 13);
      PemFileLabel.TabIndex = 0;
      PemFileLabel.Text = "PEM File Location:";
      PemOpenButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      PemOpenButton.Location = new System.Drawing.Point(493, 45);
      PemOpenButton.Name = "bPEMOpen";
      PemOpenButton.Size = new System.Drawing.Size(75, 23);
      PemOpenButton.TabIndex = 5;
      PemOpenButton.Text = "Open";
      PemOpenButton.Click += new EventHandler(OnOpenClick);
      PemFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      PemFileTextBox.Location = new System.Drawing.Point(132, 18);
      PemFileTextBox.Name = "DX";
      PemFileTextBox.Size = new System.Drawing.Size(355, 20);
      PemFileTextBox.TabIndex = 1;
      PemBrowseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      PemBrowseButton.Location = new System.Drawing.Point(493, 16);
      PemBrowseButton.Name = "bPEMBrowse";
      PemBrowseButton.Size = new System.Drawing.Size(75, 23);
      PemBrowseButton.TabIndex = 2;
      PemBrowseButton.Text = "Browse...";
      PemBrowseButton.Click += new EventHandler(OnBrowseClick);
      PemKeyGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      PemKeyGroup.Controls.Add(PemKeyTextBox);
      PemKeyGroup.Location = new System.Drawing.Point(3, 83);
      PemKeyGroup.Name = "FW";
      PemKeyGroup.Size = new System.Drawing.Size(574, 204);
      PemKeyGroup.TabIndex = 1;
      PemKeyGroup.TabStop = false;
      PemKeyGroup.Text = "PEM-Encoded Key";
      PemKeyTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      PemKeyTextBox.Font = new System.Drawing.Font("Courier New", 8.25F);
      PemKeyTextBox.Location = new System.Drawing.Point(6, 19);
      PemKeyTextBox.Multiline = true;
      PemKeyTextBox.Name = "FR";
      PemKeyTextBox.ScrollBars = ScrollBars.Both;
      PemKeyTextBox.Size = new System.Drawing.Size(562, 179);
      PemKeyTextBox.TabIndex = 0;
      PpkTab.Controls.Add(PpkFileGroup);
      PpkTab.Controls.Add(PpkKeyGroup);
      PpkTab.Location = new System.Drawing.Point(4, 22);
      PpkTab.Name = "R";
      PpkTab.Size = new System.Drawing.Size(580, 290);
      PpkTab.TabIndex = 3;
      PpkTab.Text = "PPK";
      PpkFileGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      PpkFileGroup.Controls.Add(PpkPasswordLabel);
      PpkFileGroup.Controls.Add(PpkPasswordTextBox);
      PpkFileGroup.Controls.Add(PpkFileLabel);
      PpkFileGroup.Controls.Add(PpkOpenButton);
      PpkFileGroup.Controls.Add(PpkFileTextBox);
      PpkFileGroup.Controls.Add(PpkBrowseButton);
      PpkFileGroup.Location = new System.Drawing.Point(3, 3);
      PpkFileGroup.Name = "DO";
      PpkFileGroup.Size = new System.Drawing.Size(574, 74);
      PpkFileGroup.TabIndex = 0;
      PpkFileGroup.TabStop = false;
      PpkFileGroup.Text = "PPK File";
      PpkPasswordLabel.Location = new System.Drawing.Point(6, 50);
      PpkPasswordLabel.Name = "Da";
      PpkPasswordLabel.Size = new System.Drawing.Size(120, 13);
      PpkPasswordLabel.TabIndex = 3;
      PpkPasswordLabel.Text = "Password (Optional):";
      PpkPasswordTextBox.Location = new System.Drawing.Point(132, 47);
      PpkPasswordTextBox.Name = "DW";
      PpkPasswordTextBox.Size = new System.Drawing.Size(200, 20);
      PpkPasswordTextBox.TabIndex = 4;
      PpkPasswordTextBox.UseSystemPasswordChar = true;
      PpkFileLabel.Location = new System.Drawing.Point(6, 21);
      PpkFileLabel.Name = "DR";
      PpkFileLabel.Size = new System.Drawing.Size(120, 13);
      PpkFileLabel.TabIndex = 0;
      PpkFileLabel.Text = "PPK File Location:";
      PpkOpenButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      PpkOpenButton.Location = new System.Drawing.Point(493, 45);
      PpkOpenButton.Name = "bPPKOpen";
      PpkOpenButton.Size = new System.Drawing.Size(75, 23);
      PpkOpenButton.TabIndex = 5;
      PpkOpenButton.Text = "Open";
      PpkOpenButton.Click += new EventHandler(OnOpenClick);
      PpkFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      PpkFileTextBox.Location = new System.Drawing.Point(132, 18);
      PpkFileTextBox.Name = "DM";
      PpkFileTextBox.Size = new System.Drawing.Size(355, 20);
      PpkFileTextBox.TabIndex = 1;
      PpkBrowseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      PpkBrowseButton.Location = new System.Drawing.Point(493, 16);
      PpkBrowseButton.Name = "bPPKBrowse";
      PpkBrowseButton.Size = new System.Drawing.Size(75, 23);
      PpkBrowseButton.TabIndex = 2;
      PpkBrowseButton.Text = "Browse...";
      PpkBrowseButton.Click += new EventHandler(OnBrowseClick);
      PpkKeyGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      PpkKeyGroup.Controls.Add(PpkKeyTextBox);
      PpkKeyGroup.Location = new System.Drawing.Point(3, 83);
      PpkKeyGroup.Name = "FL";
      PpkKeyGroup.Size = new System.Drawing.Size(574, 204);
      PpkKeyGroup.TabIndex = 1;
      PpkKeyGroup.TabStop = false;
      PpkKeyGroup.Text = "PEM-Encoded Key";
      PpkKeyTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      PpkKeyTextBox.Font = new System.Drawing.Font("Courier New", 8.25F);
      PpkKeyTextBox.Location = new System.Drawing.Point(6, 19);
      PpkKeyTextBox.Multiline = true;
      PpkKeyTextBox.Name = "FM";
      PpkKeyTextBox.ScrollBars = ScrollBars.Both;
      PpkKeyTextBox.Size = new System.Drawing.Size(562, 179);
      PpkKeyTextBox.TabIndex = 0;
      PublicKeyTab.Controls.Add(PublicKeyDataGroup);
      PublicKeyTab.Controls.Add(PublicKeyFileGroup);
      PublicKeyTab.Location = new System.Drawing.Point(4, 22);
      PublicKeyTab.Name = "L";
      PublicKeyTab.Size = new System.Drawing.Size(580, 290);
      PublicKeyTab.TabIndex = 4;
      PublicKeyTab.Text = "Public Key / Certificate";
      PublicKeyDataGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      PublicKeyDataGroup.Controls.Add(PublicKeyTextBox);
      PublicKeyDataGroup.Location = new System.Drawing.Point(3, 55);
      PublicKeyDataGroup.Name = "FG";
      PublicKeyDataGroup.Size = new System.Drawing.Size(574, 232);
      PublicKeyDataGroup.TabIndex = 1;
      PublicKeyDataGroup.TabStop = false;
      PublicKeyDataGroup.Text = "Public Key Data";
      PublicKeyTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      PublicKeyTextBox.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      PublicKeyTextBox.Location = new System.Drawing.Point(6, 19);
      PublicKeyTextBox.Multiline = true;
      PublicKeyTextBox.Name = "FU";
      PublicKeyTextBox.ScrollBars = ScrollBars.Both;
      PublicKeyTextBox.Size = new System.Drawing.Size(562, 207);
      PublicKeyTextBox.TabIndex = 0;
      PublicKeyTextBox.ModifiedChanged += new EventHandler(OnPublicKeyChanged);
      PublicKeyFileGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      PublicKeyFileGroup.Controls.Add(PublicKeyOpenButton);
      PublicKeyFileGroup.Controls.Add(PublicKeyFileTextBox);
      PublicKeyFileGroup.Controls.Add(PublicKeyBrowseButton);
      PublicKeyFileGroup.Location = new System.Drawing.Point(3, 3);
      PublicKeyFileGroup.Name = "FE";
      PublicKeyFileGroup.Size = new System.Drawing.Size(574, 46);
      PublicKeyFileGroup.TabIndex = 0;
      PublicKeyFileGroup.TabStop = false;
      PublicKeyFileGroup.Text = "Public Key";
      PublicKeyOpenButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      PublicKeyOpenButton.Location = new System.Drawing.Point(493, 17);
      PublicKeyOpenButton.Name = "Fi";
      PublicKeyOpenButton.Size = new System.Drawing.Size(75, 23);
      PublicKeyOpenButton.TabIndex = 2;
      PublicKeyOpenButton.Text = "Open";
      PublicKeyOpenButton.Click += new EventHandler(OnOpenClick);
      PublicKeyFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      PublicKeyFileTextBox.Location = new System.Drawing.Point(6, 19);
      PublicKeyFileTextBox.Name = "Fz";
      PublicKeyFileTextBox.Size = new System.Drawing.Size(400, 20);
      PublicKeyFileTextBox.TabIndex = 0;
      PublicKeyBrowseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      PublicKeyBrowseButton.Location = new System.Drawing.Point(412, 17);
      PublicKeyBrowseButton.Name = "FN";
      PublicKeyBrowseButton.Size = new System.Drawing.Size(75, 23);
      PublicKeyBrowseButton.TabIndex = 1;
      PublicKeyBrowseButton.Text = "Browse...";
      PublicKeyBrowseButton.Click += new EventHandler(OnBrowseClick);
      SshKeyTab.Controls.Add(SshKeyFileGroup);
      SshKeyTab.Controls.Add(SshKeyDataGroup);
      SshKeyTab.Location = new System.Drawing.Point(4, 22);
      SshKeyTab.Name = "M";
      SshKeyTab.Size = new System.Drawing.Size(580, 290);
      SshKeyTab.TabIndex = 5;
      SshKeyTab.Text = "SSH Public Key";
      SshKeyDataGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      SshKeyDataGroup.Controls.Add(SshKeyTextBox);
      SshKeyDataGroup.Location = new System.Drawing.Point(3, 55);
      SshKeyDataGroup.Name = "DG";
      SshKeyDataGroup.Size = new System.Drawing.Size(574, 232);
      SshKeyDataGroup.TabIndex = 1;
      SshKeyDataGroup.TabStop = false;
      SshKeyDataGroup.Text = "SSH Public Key Data";
      SshKeyTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      SshKeyTextBox.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      SshKeyTextBox.Location = new System.Drawing.Point(6, 19);
      SshKeyTextBox.Multiline = true;
      SshKeyTextBox.Name = "DU";
      SshKeyTextBox.ScrollBars = ScrollBars.Both;
      SshKeyTextBox.Size = new System.Drawing.Size(562, 207);
      SshKeyTextBox.TabIndex = 0;
      SshKeyTextBox.ModifiedChanged += new EventHandler(OnSshKeyChanged);
      SshKeyFileGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      SshKeyFileGroup.Controls.Add(SshKeyOpenButton);
      SshKeyFileGroup.Controls.Add(SshKeyFileTextBox);
      SshKeyFileGroup.Controls.Add(SshKeyBrowseButton);
      SshKeyFileGroup.Location = new System.Drawing.Point(3, 3);
      SshKeyFileGroup.Name = "DE";
      SshKeyFileGroup.Size = new System.Drawing.Size(574, 46);
      SshKeyFileGroup.TabIndex = 0;
      SshKeyFileGroup.TabStop = false;
      SshKeyFileGroup.Text = "SSH Public Key";
      SshKeyOpenButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      SshKeyOpenButton.Location = new System.Drawing.Point(493, 17);
      SshKeyOpenButton.Name = "Di";
      SshKeyOpenButton.Size = new System.Drawing.Size(75, 23);
      SshKeyOpenButton.TabIndex = 2;
      SshKeyOpenButton.Text = "Open";
      SshKeyOpenButton.Click += new EventHandler(OnOpenClick);
      SshKeyFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      SshKeyFileTextBox.Location = new System.Drawing.Point(6, 19);
      SshKeyFileTextBox.Name = "Dz";
      SshKeyFileTextBox.Size = new System.Drawing.Size(400, 20);
      SshKeyFileTextBox.TabIndex = 0;
      SshKeyBrowseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      SshKeyBrowseButton.Location = new System.Drawing.Point(412, 17);
      SshKeyBrowseButton.Name = "DN";
      SshKeyBrowseButton.Size = new System.Drawing.Size(75, 23);
      SshKeyBrowseButton.TabIndex = 1;
      SshKeyBrowseButton.Text = "Browse...";
      SshKeyBrowseButton.Click += new EventHandler(OnBrowseClick);
      AcceptButton = OkButton;
      CancelButton = CancelSelectionButton;
      ClientSize = new System.Drawing.Size(612, 369);
      Controls.Add(SourceTabs);
      Controls.Add(OkButton);
      Controls.Add(ClearButton);
      Controls.Add(CancelSelectionButton);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      Name = "CertificateSelectorForm";
      StartPosition = FormStartPosition.CenterParent;
      Text = "Select a Public Key or Certificate";
      SourceTabs.ResumeLayout(false);
      UserStoreTab.ResumeLayout(false);
      UserAccountGroup.ResumeLayout(false);
      UserCertificatesGroup.ResumeLayout(false);
      UserStoreGroup.ResumeLayout(false);
      SystemStoreTab.ResumeLayout(false);
      CertificatesGroup.ResumeLayout(false);
      SystemStoreGroup.ResumeLayout(false);
      PfxFileTab.ResumeLayout(false);
      PfxCertificatesGroup.ResumeLayout(false);
      PfxFileGroup.ResumeLayout(false);
      PfxFileGroup.PerformLayout();
      PemTab.ResumeLayout(false);
      PemFileGroup.ResumeLayout(false);
      PemFileGroup.PerformLayout();
      PemKeyGroup.ResumeLayout(false);
      PemKeyGroup.PerformLayout();
      PpkTab.ResumeLayout(false);
      PpkFileGroup.ResumeLayout(false);
      PpkFileGroup.PerformLayout();
      PpkKeyGroup.ResumeLayout(false);
      PpkKeyGroup.PerformLayout();
      PublicKeyTab.ResumeLayout(false);
      PublicKeyDataGroup.ResumeLayout(false);
      PublicKeyDataGroup.PerformLayout();
      PublicKeyFileGroup.ResumeLayout(false);
      PublicKeyFileGroup.PerformLayout();
      SshKeyTab.ResumeLayout(false);
      SshKeyDataGroup.ResumeLayout(false);
      SshKeyDataGroup.PerformLayout();
      SshKeyFileGroup.ResumeLayout(false);
      SshKeyFileGroup.PerformLayout();
      ResumeLayout(false);
    }
    private void OnClearClick(object sender, EventArgs e) {
      SystemCertificatesList.SelectedItems.Clear();
      UserCertificatesList.SelectedItems.Clear();
      PfxCertificatesList.SelectedItems.Clear();

      selected = null;
      ClearButton.Enabled = false;
    }
    private void OnTabChanged(object sender, EventArgs e) {
      if (this.DesignMode) return;

      OkButton.Enabled = false;
      
      if (SourceTabs.SelectedTab == SystemStoreTab) {
        LoadStores(1, SystemStoreCombo);
      } else if (SourceTabs.SelectedTab == UserStoreTab) {
        LoadUserStores();
      }
    }

    void IKeyImportSink.l(byte[] data, string value, string issuer, string subject, int code, int flags) {
    }
    /// <summary>
    /// Runs once per certificate during ListCertificates. The handle records the provider's current
    /// store type, store name and password along with the subject, so the choice can later be
    /// reopened from the handle alone. In private-key mode, entries without a private key are
    /// skipped.
    /// </summary>
    void IKeyImportSink.OnCertificate(byte[] encoded, string subject, string issuer, string serial, bool hasPrivateKey) {
      if (!privateKeyMode || hasPrivateKey)
        entries.Add(new CertificateHandle(provider.GetStoreType(), provider.GetStoreName(), provider.GetPassword(), subject));
    }
    void IKeyImportSink.l(string text, int code, string detail, int status) {
    }
    void IKeyImportSink.l(int index, string data) {
    }
    /// <summary>
    /// Runs once per store during ListUserStores or ListMachineStores, and collects the names that
    /// LoadStores copies into a combo.
    /// </summary>
    void IKeyImportSink.OnStore(string storeName) {
      storeNames.Add(storeName);
    }

    // properties
    [System.Runtime.CompilerServices.SpecialName]
    internal CertificateHandle GetSelectedEntry() {
      // Returns null when nothing is chosen, or after Clear.
      return selected;
    }
    [System.Runtime.CompilerServices.SpecialName]
    internal void SetSelectedEntry(CertificateHandle entry) {
      // Runs in two passes: first it selects the tab for the entry's kind (0 user, 1 system, 2
      // PFX, 6 PEM, 14 PPK, 8 or 9 public key, 10 or 13 SSH), then it reloads that tab and
      // restores the entry. A null entry selects the System Store tab and nothing more.
      try {
        if (entry != null) {
          switch (entry.GetStoreType()) {
          case 0:
            SourceTabs.SelectedTab = UserStoreTab;
            break;
          case 1:
            SourceTabs.SelectedTab = SystemStoreTab;
            break;
          case 2:
            SourceTabs.SelectedTab = this.PfxFileTab;
            break;
          case 6:
            SourceTabs.SelectedTab = PemTab;
            break;
          case 14:
            SourceTabs.SelectedTab = this.PpkTab;
            break;
          case 8:
          case 9:
            SourceTabs.SelectedTab = PublicKeyTab;
            break;
          case 10:
          case 13:
            SourceTabs.SelectedTab = SshKeyTab;
            break;
          }
        } else {
          SourceTabs.SelectedTab = SystemStoreTab;
        }

        // need to update the selected item in any of the panes...
        OnTabChanged(null, null);

        // This pass runs after the reload so that the combos and lists it touches already hold
        // fresh items.
        if (entry != null) {
          switch (entry.GetStoreType()) {
          case 0:
            // Setting the combo item raises SelectedIndexChanged, which reopens that store and
            // refills the list, and the entry is then matched by subject.
            UserStoreCombo.SelectedItem = EncodingHelper.Latin1BytesToString(entry.GetStore());
            SelectCertificate(UserCertificatesList, entry);
            break;
          case 1:
            SystemStoreCombo.SelectedItem = EncodingHelper.Latin1BytesToString(entry.GetStore());
            SelectCertificate(SystemCertificatesList, entry);
            break;
          case 2:
            // A PFX file has no combo, so the file is reopened here with the saved password and
            // listed by hand.
            PfxFileTextBox.Text = EncodingHelper.Latin1BytesToString(entry.GetStore());
            PfxPasswordTextBox.Text = entry.GetPassword();
            OpenStore(2, PfxFileTextBox.Text, PfxPasswordTextBox.Text);
            FillCertificates(PfxCertificatesList);
            SelectCertificate(PfxCertificatesList, entry);
            break;
          case 6:
            ShowPem(entry);
            break;
          case 14:
            ShowPpk(entry);
            break;
          case 8:
          case 9:
            ShowPublicKey(entry);
            break;
          case 10:
          case 13:
            ShowSshKey(entry);
            break;
          }
        }
      } catch (Exception ex) {
        // Any failure in either pass, such as a missing store or file or a wrong password, is
        // shown to the user instead of being thrown to the caller.
        MessageBox.Show(this, ex.Message, "Error Reloading Certificate", MessageBoxButtons.OK, MessageBoxIcon.Hand);
      }
    }
    private void LoadUserStores() {
      string domain = Environment.UserDomainName; // Returns the name of the domain associated with the current user.
      string user = Environment.UserName; // Returns the user name of the person who is associated with the current thread.
      if (domain.Length > 0) {
        CurrentUserLabel.Text = domain + "\\" + user;
      } else {
        CurrentUserLabel.Text = user;
      }
      
      LoadStores(0, UserStoreCombo);
    }
    /// <summary>
    /// Store types 0 and 1 are the only ones listed. For any other value the combo stays empty.
    /// </summary>
    private void LoadStores(int storeType, ComboBox combo) {
      storeNames.Clear();
      combo.Items.Clear();

      // The type has to be set before listing, because the callbacks in OnStore simply collect
      // whatever the provider reports.
      provider.SetStoreType(storeType);
      switch (storeType) {
      case 0: // User
          provider.ListUserStores();
        break;
      case 1: // System
          provider.ListMachineStores();
        break;
      }

      foreach (string name in storeNames) {
        combo.Items.Add(name);
      }

      // Selecting index 0 raises the combo's SelectedIndexChanged, so the first store opens and
      // its certificates fill the list. An empty result leaves the list as it was.
      if (combo.Items.Count > 0) {
        combo.SelectedIndex = 0;
      }

      storeNames.Clear();
    }
    /// <summary>
    /// Sets the type and password before opening, because entries built in OnCertificate read them
    /// back from the provider. The store name is passed as Latin-1 bytes.
    /// </summary>
    private void OpenStore(int storeType, string store, string password) {
      provider.SetStoreType(storeType);      
      provider.SetPassword(password);
      provider.OpenStore(EncodingHelper.StringToLatin1Bytes(store));
    }

    /// <summary>
    /// User and machine stores are opened with an empty password.
    /// </summary>
    private void OnUserStoreChanged(object sender, EventArgs e) {
      OpenStore(0, (string) ((ComboBox) sender).SelectedItem, "");
      FillCertificates(UserCertificatesList);
    }
    private void OnSystemStoreChanged(object sender, EventArgs e) {
      OpenStore(1, (string) ((ComboBox) sender).SelectedItem, "");
      FillCertificates(SystemCertificatesList);
    }
    /// <summary>
    /// Fills the list with one row per certificate: subject, issuer and formatted expiry, with the
    /// handle kept in Tag for selection. It relies on a store having been opened through OpenStore
    /// first.
    /// </summary>
    private void FillCertificates(ListView list) {
      list.Items.Clear();
      list.Focus();
      
      entries.Clear();
      // This call fills entries synchronously through OnCertificate. entries is cleared right
      // after the rows are built so that it never holds leftover handles.
      provider.ListCertificates();
      
      foreach (CertificateHandle entry in entries) {
        ListViewItem item = new ListViewItem();
        item.Text = entry.GetSubject();
        item.SubItems.Add(entry.GetIssuer());
        item.SubItems.Add(FormatDate(entry.GetExpirationDate()));
        item.Tag = entry;

        list.Items.Add(item);
      }

      entries.Clear();

      // Auto-selecting the first row sets selected and enables OK and Clear without a click.
      if (list.Items.Count > 0) {
        SelectCertificate(list, (CertificateHandle) list.Items[0].Tag);
      }
    }
    /// <summary>
    /// Only the first selected row counts, and the lists allow a single selection. A click that
    /// leaves no row selected changes nothing.
    /// </summary>
    private void OnCertificateClick(object sender, EventArgs e) {
      ListView list = sender as ListView;
      
      if (list != null && list.SelectedItems.Count > 0) {
        selected = (CertificateHandle) list.SelectedItems[0].Tag;
        
        // The provider is told about the choice here. SelectCertificate, by contrast, sets
        // selected without calling provider.Select.
        provider.Select(selected);
        ClearButton.Enabled = OkButton.Enabled = true;
      }
    }
    /// <summary>
    /// Matches on GetSubject() through EncodingHelper.EqualsIgnoreCase. Every matching item is selected, and selected ends
    /// up as the last match. With no match, selected and the button states stay as they were.
    /// </summary>
    private void SelectCertificate(ListView list, CertificateHandle target) {
      list.SelectedItems.Clear();
      list.Focus();
      
      foreach (ListViewItem item in list.Items) {
        CertificateHandle entry = (CertificateHandle) item.Tag;
        if (EncodingHelper.EqualsIgnoreCase(target.GetSubject(), entry.GetSubject())) {
          item.Selected = true;
          item.Focused = true;

          selected = entry;
          ClearButton.Enabled = OkButton.Enabled = true;
        }
      }
    }
    /// <summary>
    /// Dispatches on which button raised the event. Any sender not matched explicitly falls through
    /// to the PEM branch, which is where PemBrowseButton ends up.
    /// </summary>
    private void OnBrowseClick(object sender, EventArgs e) {
      if (sender == PfxOpenButton) {
        if (BrowseFile(PfxFileTextBox, "PFX Files (*.pfx;*.p12)|*.pfx;*.p12")) {
          try {
            OpenStore(2, PfxFileTextBox.Text, PfxPasswordTextBox.Text);
            FillCertificates(PfxCertificatesList);
          } catch (Exception) {
            // Any exception from opening or listing the PFX file is treated as a password problem,
            // and the user is prompted again.
            PromptPfxPassword();
          }
        }
      } else if (sender == PublicKeyBrowseButton) {
        BrowseFile(PublicKeyFileTextBox, "Certificate Files (*.cer;*.der)|*.cer;*.der");
      } else if (sender == SshKeyBrowseButton) {
        BrowseFile(SshKeyFileTextBox, "SSH Public Key Files (*)|*");
      } else if (sender == PpkBrowseButton) {
        BrowseFile(PpkFileTextBox, "PuTTY Private Key Files (*.ppk)|*.ppk");
      } else {
        // In private-key mode the PEM filter offers only private-key extensions.
        if (privateKeyMode) {
          BrowseFile(PemFileTextBox, "Private Key Files (*.pem;*.priv)|*.pem;*.priv");
        } else {
          BrowseFile(PemFileTextBox, "Public Key Files (*.pem;*.pub)|*.pem;*.pub|Private Key Files (*.priv)|*.priv");
        }
      }
    }
    /// <summary>
    /// Keeps showing the password dialog until the PFX file opens or the user cancels.
    /// </summary>
    private void PromptPfxPassword() {
      PasswordPromptDialog dialog = new PasswordPromptDialog();
      bool opened = false;

      while (!opened) {
        try {
          if (DialogResult.OK == dialog.ShowDialog(this)) {
            OpenStore(2, PfxFileTextBox.Text, dialog.GetPassword());
            FillCertificates(PfxCertificatesList);

            opened = true;
          } else {
            // Cancel ends the loop, and the password box is left unchanged.
            break;
          }
        } catch {
          // A failed open or listing is swallowed here and the dialog is shown again.
          opened = false;
        }
      }

      // Only a password that actually opened the file is copied back, so a later reopen uses it.
      if (opened) PfxPasswordTextBox.Text = dialog.GetPassword();

      dialog.Dispose();
    }
    /// <summary>
    /// Shares the single FileDialog and always appends an All Files choice. On OK it writes the
    /// chosen path into target and returns true. Otherwise target is untouched and it returns
    /// false.
    /// </summary>
    private bool BrowseFile(TextBox target, string filter) {
      FileDialog.Filter = filter + "|All Files (*.*)|*.*";
      
      if (FileDialog.ShowDialog() == DialogResult.OK) {
        target.Text = FileDialog.FileName;

        return true;
      } else {
        return false;
      }
    }
    /// <summary>
    /// Shows the path, password and key text of a PEM entry, then makes it the selection.
    /// </summary>
    private void ShowPem(CertificateHandle entry) {
      PemFileTextBox.Text = EncodingHelper.Latin1BytesToString(entry.GetStore());
      PemPasswordTextBox.Text = entry.GetPassword();
     
      PemKeyTextBox.Text = entry.GetKeyText();
      string extra = EncodingHelper.Latin1BytesToString(entry.GetData());
      // Extra data is appended on a new line only when it is non-empty, so an empty value adds no
      // blank line.
      if (extra.Length > 0) {
        PemKeyTextBox.Text += "\r\n" + extra;
      }
      selected = entry;
      ClearButton.Enabled = OkButton.Enabled = true;
    }
    /// <summary>
    /// Same as ShowPem, but fills the PPK tab's controls.
    /// </summary>
    private void ShowPpk(CertificateHandle entry) {
      PpkFileTextBox.Text = EncodingHelper.Latin1BytesToString(entry.GetStore());
      PpkPasswordTextBox.Text = entry.GetPassword();

      PpkKeyTextBox.Text = entry.GetKeyText();
      string extra = EncodingHelper.Latin1BytesToString(entry.GetData());
      if (extra.Length > 0) {
        PpkKeyTextBox.Text += "\r\n" + extra;
      }
      selected = entry;
      ClearButton.Enabled = OkButton.Enabled = true;
    }
    /// <summary>
    /// ModifiedChanged also fires when Modified drops back to false. The check skips that case, and
    /// ShowPublicKey clears Modified, so text set by code is not parsed again. A parse error clears
    /// it too, so the next key press parses again. Empty text clears the selection and disables OK
    /// and Clear.
    /// </summary>
    private void OnPublicKeyChanged(object sender, EventArgs e) {
      if (PublicKeyTextBox.Modified) {
        try {
          string text = PublicKeyTextBox.Text;
          
          if (text.Length == 0) {
            ShowPublicKey(null);
          } else {
            // The one-argument byte constructor builds the handle from the pasted text itself, and
            // that is where a parse failure throws.
            ShowPublicKey(new CertificateHandle(EncodingHelper.StringToLatin1Bytes(text)));
          }
        } catch (Exception ex) {
          PublicKeyTextBox.Modified = false;
          MessageBox.Show(this, ex.Message, "Error Parsing Public Key Data", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
      }
    }
    /// <summary>
    /// Kind 8 comes from a file, so the path and its GetData() are shown. Other kinds put GetStore() into
    /// the data box and blank the path.
    /// </summary>
    private void ShowPublicKey(CertificateHandle entry) {
      if (entry != null) {
        if (entry.GetStoreType() == 8) {
          PublicKeyFileTextBox.Text = EncodingHelper.Latin1BytesToString(entry.GetStore());
          PublicKeyTextBox.Text = EncodingHelper.Latin1BytesToString(entry.GetData());
        } else {
          PublicKeyFileTextBox.Text = "";
          PublicKeyTextBox.Text = EncodingHelper.Latin1BytesToString(entry.GetStore());
        }
        
        ClearButton.Enabled = OkButton.Enabled = true;
      } else {
        ClearButton.Enabled = OkButton.Enabled = false;
      }
      PublicKeyTextBox.Modified = false;
      selected = entry;
    }
    /// <summary>
    /// Handles typed or pasted SSH key text the same way OnPublicKeyChanged handles public keys:
    /// Modified guards against reparsing text set by code, and empty text clears the selection.
    /// </summary>
    private void OnSshKeyChanged(object sender, EventArgs e) {
      if (SshKeyTextBox.Modified) {
        try {
          string text = SshKeyTextBox.Text;
          
          if (text.Length == 0) {
            ShowSshKey(null);
          } else {
            // Pasted text becomes a kind 10 handle with an empty password and a "*" subject.
            ShowSshKey(new CertificateHandle(10, EncodingHelper.StringToLatin1Bytes(text), "", "*"));
          }
        } catch (Exception ex) {
          SshKeyTextBox.Modified = false;
          MessageBox.Show(this, ex.Message, "Error Parsing SSH Public Key Data", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
      }
    }
    /// <summary>
    /// Shows GetData() in the text box, not GetStore(). Resetting Modified afterwards stops this
    /// assignment from being parsed again.
    /// </summary>
    private void ShowSshKey(CertificateHandle entry) {
      if (entry != null) {
        SshKeyTextBox.Text = EncodingHelper.Latin1BytesToString(entry.GetData());

        ClearButton.Enabled = OkButton.Enabled = true;
      } else {
        ClearButton.Enabled = OkButton.Enabled = false;
      }
      SshKeyTextBox.Modified = false;
      selected = entry;
    }
    /// <summary>
    /// Builds a handle from the tab's path and password, with "*" as the subject, and shows it. An
    /// exception from building or showing it appears in a message box, and the current selection is
    /// kept.
    /// </summary>
    private void OnOpenClick(object sender, EventArgs e) {
      try {
        if (sender == PemOpenButton) {
          ShowPem(new CertificateHandle(6, PemFileTextBox.Text, PemPasswordTextBox.Text, "*"));
        } else if (sender == PpkOpenButton) {
          ShowPpk(new CertificateHandle(14, PpkFileTextBox.Text, PpkPasswordTextBox.Text, "*"));
        } else if (sender == PublicKeyOpenButton) {
          ShowPublicKey(new CertificateHandle(PublicKeyFileTextBox.Text));
        } else if (sender == SshKeyOpenButton) {
          ShowSshKey(new CertificateHandle(13, SshKeyFileTextBox.Text, "", "*"));
        }
      } catch (Exception ex) {
        MessageBox.Show(this, ex.Message, "Error Opening File", MessageBoxButtons.OK, MessageBoxIcon.Hand);
      }
    }
    /// <summary>
    /// On any failure, userManager.Revert() runs before the message, whatever step threw.
    /// </summary>
    private void OnChangeUserClick(object sender, EventArgs e) {
      // Switches to another account and then reloads the user stores. Canceling the dialog changes
      // nothing.
      try {
        UserChangeDialog dialog = new UserChangeDialog();
        dialog.ApplyResources(GetResources());
        
        if (dialog.ShowDialog(this) == DialogResult.OK) {
          userManager.Impersonate(dialog.GetUser(), dialog.GetPassword());
          LoadUserStores();
        }
      } catch (Exception ex) {
        userManager.Revert();
        MessageBox.Show(this, ex.Message, "Failed User Change", MessageBoxButtons.OK, MessageBoxIcon.Hand);
      }
    }
    /// <summary>
    /// Only the PFX password box can be unmasked; the PEM and PPK password boxes stay masked.
    /// </summary>
    private void OnShowPasswordChanged(object sender, EventArgs e) {
      if (sender == ShowPasswordCheckBox) {
        PfxPasswordTextBox.UseSystemPasswordChar = !ShowPasswordCheckBox.Checked;
      }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public System.Resources.ResourceManager GetResources() {
      return resources;
    }
  }
}
