/*
 * Collects the name and template for a new exam as a modal dialog. The template list comes from
 * the library, and choosing a template copies its name into the name box until the user types a
 * name of their own. Create closes the dialog with a true result only when a template is selected
 * and the trimmed name is not empty. Callers then read ExamName and SelectedTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using OmrGrader.Core.Data;

namespace OmrGrader.App;

/// <summary>Opens a fresh exam from the scanner: name it, pick its template, scan.</summary>
public partial class NewExamWindow : Window
{
    private readonly TemplateLibrary _library;
    /// <summary>
    /// Once the user has typed in the name box, later template changes leave the name alone.
    /// </summary>
    private bool _nameEdited;
    /// <summary>
    /// Set while the code fills in the name, so NameBox_TextChanged does not count that as a user
    /// edit.
    /// </summary>
    private bool _settingName;

    public string ExamName => NameBox.Text.Trim();

    public StoredTemplate? SelectedTemplate => TemplateBox.SelectedItem as StoredTemplate;

    public NewExamWindow(TemplateLibrary library)
    {
        InitializeComponent();
        _library = library;
        LoadTemplates(null);
        // Focus goes to the template list when nothing could be selected, as with an empty
        // library, and otherwise to the name box.
        Loaded += (_, _) => (SelectedTemplate is null ? (UIElement)TemplateBox : NameBox).Focus();
    }

    private void LoadTemplates(string? selectFolder)
    {
        IReadOnlyList<StoredTemplate> templates = _library.List();
        TemplateBox.ItemsSource = templates;
        // The template whose folder matches selectFolder is selected, otherwise the first one,
        // otherwise nothing when the list is empty.
        TemplateBox.SelectedItem = templates.FirstOrDefault(t => t.Folder == selectFolder)
                                   ?? templates.FirstOrDefault();
        UpdateState();
    }

    private void AddTemplate_Click(object sender, RoutedEventArgs e)
    {
        StoredTemplate? added = TemplateImport.FromPortal(this, _library);
        if (added is not null)
        {
            LoadTemplates(added.Folder);
        }
    }

    private void TemplateBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_nameEdited && SelectedTemplate is { } t)
        {
            _settingName = true;
            NameBox.Text = t.Name;
            _settingName = false;
        }

        UpdateState();
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_settingName)
        {
            _nameEdited = true;
        }
    }

    private void UpdateState()
    {
        // The hint depends on whether any template exists, while the Create button depends on
        // whether one is selected.
        bool hasTemplate = TemplateBox.Items.Count > 0;
        TemplateHint.Text = hasTemplate
            ? "القالب = شكل ورقة هذا الاختبار. لكل اختبار من البوابة قالبه."
            : "لا يوجد قالب بعد: اضغط «إضافة قالب من البوابة» واختر ملف القالب ثم ملف ورقة المعلم.";
        TemplateHint.Foreground = hasTemplate
            ? (System.Windows.Media.Brush)FindResource("MutedText")
            : System.Windows.Media.Brushes.DarkOrange;
        CreateButton.IsEnabled = SelectedTemplate is not null;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTemplate is null)
        {
            Ui.Error(this, "اختر قالب الاختبار أو أضفه من البوابة أولًا.");
            return;
        }

        if (ExamName == "")
        {
            Ui.Error(this, "اكتب اسم الاختبار.");
            return;
        }

        DialogResult = true;
    }
}
