/*
 * Dialog that adds a memory from typed text, a picked image or a dropped file, passing text and
 * image path to App.Memory.Ingest. The text box starts with placeholder text, and _contentEdited
 * records whether the user has replaced it, so untouched placeholder text is submitted as empty
 * content.
 */
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace Torveto.Views;

public partial class AddMemoryWindow : Window
{
    private string? _imagePath;
    private bool _contentEdited;

    public AddMemoryWindow()
    {
        InitializeComponent();
        ContentBox.GotFocus += (_, _) =>
        {
            // The first focus clears the placeholder; later focus events leave user text alone.
            if (!_contentEdited && ContentBox.Text.StartsWith("写下此刻", StringComparison.Ordinal))
            {
                ContentBox.Text = string.Empty;
                _contentEdited = true;
            }
        };
        ContentBox.TextChanged += (_, _) => _contentEdited = true;
    }

    private void OnPickImage(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Title = "选择图片", Filter = "图片|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp" };
        if (d.ShowDialog() != true)
            return;
        _imagePath = d.FileName;
        FileNameText.Text = Path.GetFileName(_imagePath);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
            return;
        // The first dropped file with an image extension is used as the image. With no image, the
        // first file is read as text and replaces the box content.
        string? path = files.FirstOrDefault(f => System.IO.Path.GetExtension(f).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp");
        if (path == null)
        {
            try
            {
                ContentBox.Text = File.ReadAllText(files[0]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 拖进来的是文件夹，或文件被占用/没有权限
                MessageBox.Show($"读不了这个文件：{ex.Message}", "拾遗", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _contentEdited = true;
            return;
        }
        _imagePath = path;
        FileNameText.Text = System.IO.Path.GetFileName(path);
    }

    private void OnSubmit(object sender, RoutedEventArgs e)
    {
        // Placeholder text that was never edited is submitted as an empty string.
        string content = _contentEdited || !ContentBox.Text.StartsWith("写下此刻", StringComparison.Ordinal)
            ? ContentBox.Text : string.Empty;
        App.Memory.Ingest(content, _imagePath, out string err);
        // When Ingest reports an error, the dialog stays open with the message; otherwise it
        // closes with DialogResult true.
        if (err != null)
        {
            MessageBox.Show(err, "拾遗", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
        Close();
    }
}
