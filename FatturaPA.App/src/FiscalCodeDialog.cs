/*
 * Collects the inputs for an Italian fiscal code and computes it through FiscalCodeCalculator. The
 * birth place comes either from a municipality picked in a catalogue search filtered by birth
 * date, or from a four-character code typed for a foreign birth. Edits to names, gender, foreign
 * code or grid selection call Reset. Changes to the date, scope, search text or foreign toggle
 * call Search, which also resets. Reset always clears the code and disables the confirm button, so
 * that button is enabled only by a successful verification with no edit since. Open shows the
 * dialog and, on OK, writes the trimmed names and the code back to the caller's text boxes.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

public sealed class FiscalCodeDialog : Form
{
    readonly TextBox firstNameBox, surnameBox, placeSearchBox, foreignPlaceBox, fiscalCodeBox; readonly ComboBox genderBox, searchAreaBox; readonly DateTimePicker birthDatePicker; readonly CheckBox foreignCheckBox; readonly DataGridView placesGrid; readonly Label statusLabel; readonly Button useButton;
    public FiscalCodeDialog(string firstName,string surname)
    {
        firstNameBox=new() { Name="firstName" }; surnameBox=new() { Name="surname" };
        placeSearchBox = new() { Name = "placeSearch", AccessibleDescription = "Comune, provincia o codice catastale" };
        foreignPlaceBox=new() { Name="foreignBirthPlace", CharacterCasing=CharacterCasing.Upper, MaxLength=4 };
        fiscalCodeBox = new() { Name = "fiscalCode", ReadOnly = true };
        genderBox = new() { Name = "gender", DropDownStyle = ComboBoxStyle.DropDownList };
        searchAreaBox = new() { Name = "searchArea", DropDownStyle = ComboBoxStyle.DropDownList };
        // The picker's check box stands for whether a date was given; it starts unchecked, and
        // both Search and the calculation require it.
        birthDatePicker = new() { Name = "birthDate", Format = DateTimePickerFormat.Short, ShowCheckBox = true, MinDate = new DateTime(1800, 1, 1), MaxDate = DateTime.Today };
        foreignCheckBox = new() { Name = "foreignBirthPlaceCheckbox", Text = "Nato all'estero", AutoSize = true };
        placesGrid = new() { Name = "municipalityResults", ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, Dock = DockStyle.Fill, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        statusLabel = new() { Name = "fiscalCodeError", Dock = DockStyle.Fill };
        useButton = ClientSearchForm.CreateButton("Aggiorna", true);
        Text="Inserisci codice fiscale"; Size=new(820,790); MinimumSize=new(760,760); StartPosition=FormStartPosition.CenterParent; ShowInTaskbar=false;
        Font=new("Segoe UI",10F); BackColor=Color.FromArgb(243,246,250); ForeColor=Color.FromArgb(27,42,65); firstNameBox.Text=firstName; surnameBox.Text=surname; birthDatePicker.Checked=false;
        genderBox.Items.AddRange(["Non specificato","Maschio","Femmina"]); genderBox.SelectedIndex=0; searchAreaBox.Items.AddRange(["Un comune","Provincia intera"]); searchAreaBox.SelectedIndex=0;
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(22),ColumnCount=2,RowCount=10}; root.ColumnStyles.Add(new(SizeType.Percent,50)); root.ColumnStyles.Add(new(SizeType.Percent,50));
        // Ten rows: four fixed at the top for the title and three field rows, and row 4 taking all
        // remaining height for the results grid. Five fixed rows follow for the foreign toggle,
        // the foreign code with its link, calculate with the result, status and footer.
        int[] topHeights=[45,65,65,65]; foreach(var h in topHeights) root.RowStyles.Add(new(SizeType.Absolute,h)); root.RowStyles.Add(new(SizeType.Percent,100)); int[] bottomHeights=[36,45,48,65,48];
        foreach(var h in bottomHeights) root.RowStyles.Add(new(SizeType.Absolute,h));
        var title=new Label{Text="Codice fiscale valido in Italia",Font=new("Segoe UI",20F,FontStyle.Bold),Dock=DockStyle.Fill}; root.Controls.Add(title,0,0); root.SetColumnSpan(title,2);
        Field("Cognome",surnameBox,0,1,root); Field("Nome",firstNameBox,1,1,root); Field("Genere",genderBox,0,2,root); Field("Data di nascita",birthDatePicker,1,2,root); Field("Scope geografico",searchAreaBox,0,3,root); Field("Ricerca comune o provincia",placeSearchBox,1,3,root);
        // Columns bind to BirthPlace properties by name; with fill weights 220, 65 and 65 the
        // description gets 220/350, about 63%, of the width.
        foreach(var (p,h) in new[]{("DescrizioneComune","Comune"),("Provincia","Codice provincia"),("CodiceCatastale","Catastale")}) placesGrid.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=p,HeaderText=h,FillWeight=p=="DescrizioneComune"?220:65});
        root.Controls.Add(placesGrid,0,4); root.SetColumnSpan(placesGrid,2); root.Controls.Add(foreignCheckBox,0,5); root.SetColumnSpan(foreignCheckBox,2); foreignPlaceBox.Enabled=false; foreignPlaceBox.AccessibleDescription="Catastale, 4 caratteri"; root.Controls.Add(foreignPlaceBox,0,6);
        var guide=new LinkLabel{Text="Codici catastali ufficiali AgenziaEntrate",AutoSize=true}; guide.LinkClicked+=(_,_)=>ClientSearchForm.Open("https://www1.agenziaentrate.gov.it/servizi/codiciluoghinascit/ricerca.php");root.Controls.Add(guide,1,6);
        var calculate=ClientSearchForm.CreateButton("Verifica codice fiscale",false); calculate.Name="calculateFiscalCode"; root.Controls.Add(calculate,0,7);
        fiscalCodeBox.Dock=DockStyle.Top;root.Controls.Add(fiscalCodeBox,1,7);root.Controls.Add(statusLabel,0,8);root.SetColumnSpan(statusLabel,2);
        var footer=new FlowLayoutPanel{Dock=DockStyle.Fill}; useButton.Name="useFiscalCode"; useButton.Enabled=false; var cancel=ClientSearchForm.CreateButton("Annulla",false);cancel.DialogResult=DialogResult.Cancel;footer.Controls.Add(useButton);footer.Controls.Add(cancel);root.Controls.Add(footer,0,9);root.SetColumnSpan(footer,2);Controls.Add(root);CancelButton=cancel;
        // Reset leaves the grid contents alone, while Search rebinds the grid and drops any
        // selected row.
        firstNameBox.TextChanged+=(_,_)=>Reset();surnameBox.TextChanged+=(_,_)=>Reset();genderBox.SelectedIndexChanged+=(_,_)=>Reset();foreignPlaceBox.TextChanged+=(_,_)=>Reset();birthDatePicker.ValueChanged+=(_,_)=>Search();searchAreaBox.SelectedIndexChanged+=(_,_)=>Search();placeSearchBox.TextChanged+=(_,_)=>Search();
        // Foreign mode disables the Italian search controls, and Search then binds an empty list,
        // so the grid cannot supply a code.
        placesGrid.SelectionChanged+=(_,_)=>Reset();foreignCheckBox.CheckedChanged+=(_,_)=>{foreignPlaceBox.Enabled=foreignCheckBox.Checked;placeSearchBox.Enabled=searchAreaBox.Enabled=placesGrid.Enabled=!foreignCheckBox.Checked;Search();};
        // The place code comes from the foreign box when ticked, else from the one selected row,
        // else it is an empty string. Gender index 1 maps to M, 2 to F and 0 to an empty string.
        // Any exception, including the missing-date one raised here, ends up as red status text,
        // and the confirm button stays disabled.
        calculate.Click+=(_,_)=>{Reset();try{if(!birthDatePicker.Checked) throw new ArgumentException("indica la data di nascita.");string code=foreignCheckBox.Checked?foreignPlaceBox.Text:placesGrid.SelectedRows.Count==1?((BirthPlace)placesGrid.SelectedRows[0].DataBoundItem).Code:string.Empty;fiscalCodeBox.Text=FatturaPA.Core.FiscalCodeCalculator.Calculate(firstNameBox.Text,surnameBox.Text,genderBox.SelectedIndex==1?"M":genderBox.SelectedIndex==2?"F":string.Empty,birthDatePicker.Value,code);useButton.Enabled=true;}catch(Exception ex){statusLabel.ForeColor=Color.Firebrick;statusLabel.Text=ex.Message;}};
        // The Enabled check keeps DialogResult from becoming OK without a verified code; the final
        // Reset sets the initial status text.
        useButton.Click+=(_,_)=>{if(useButton.Enabled)DialogResult=DialogResult.OK;};Reset();
    }
    public string CalculatedCode=>fiscalCodeBox.Text;
    public string FirstName=>firstNameBox.Text.Trim();
    public string Surname=>surnameBox.Text.Trim();
    internal static void Open(Form owner,TextBox firstName,TextBox surname,TextBox output)
    {
        using var dialog=new FiscalCodeDialog(firstName.Text,surname.Text);
        // Only an OK result updates the caller's boxes; cancelling leaves them unchanged.
        if(dialog.ShowDialog(owner)!=DialogResult.OK)return;firstName.Text=dialog.FirstName;surname.Text=dialog.Surname;output.Text=dialog.CalculatedCode;
    }
    static void Field(string caption,Control editor,int column,int row,TableLayoutPanel table)
    {
        // The caption is docked to the top at 25 pixels and the editor to the bottom of the cell
        // panel; the right and bottom margins space the two-column layout.
        var panel=new Panel{Dock=DockStyle.Fill,Margin=new(0,0,12,8)};panel.Controls.Add(new Label{Text=caption,Dock=DockStyle.Top,Height=25});editor.Dock=DockStyle.Bottom;panel.Controls.Add(editor);table.Controls.Add(panel,column,row);
    }
    /// <summary>
    /// Restores the normal status colour after an error turned it red.
    /// </summary>
    void Reset(){fiscalCodeBox.Clear();useButton.Enabled=false;statusLabel.ForeColor=ForeColor;statusLabel.Text="Il codice non è valido finché non lo verifichi.";}
    void Search()
    {
        // Results need a checked date and no foreign mode; otherwise an empty list is bound.
        // Clearing the selection and current cell after binding leaves no row picked, so the
        // calculation uses a place only after the user selects one.
        Reset();placesGrid.DataSource=birthDatePicker.Checked&&!foreignCheckBox.Checked?GeographyCatalog.Search(placeSearchBox.Text,birthDatePicker.Value,foreignCheckBox.Checked).ToList():new List<BirthPlace>();placesGrid.ClearSelection();placesGrid.CurrentCell=null;
    }
}
