/*
 * Edits a MinecraftClient through one label and one text box for each name in Fields. Values are
 * read and written by reflection, so each name must be a public string field of MinecraftClient.
 * Save copies the trimmed texts back and fills defaults. It then creates the client's directory
 * and saves the client, closing with true only when that succeeds.
 */
using CyneNex.Sources.Minecraft;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CyneNex.Windows
{
    /// <summary>
    /// Форма создания и редактирования клиента: поля, нужные карточке клиента и CanStart()
    /// </summary>
    public partial class MineClientEditor : Window
    {
        static readonly string[] Fields = { "ID", "Title", "Description", "MainClass", "Assets", "AssetPath", "NativesPath", "MinecraftParameters" };
        readonly MinecraftClient Client;
        readonly Dictionary<string, TextBox> Boxes = new Dictionary<string, TextBox>();

        public MineClientEditor() : this(new MinecraftClient()) { }

        public MineClientEditor(MinecraftClient client)
        {
            InitializeComponent();
            Client = client;
            foreach (string field in Fields)
            {
                Boxes[field] = new TextBox { Text = (string)typeof(MinecraftClient).GetField(field).GetValue(client) };
                Form.Children.Add(new Label { Content = field });
                Form.Children.Add(Boxes[field]);
            }
        }

        void Save(object sender, RoutedEventArgs e)
        {
            // Values are written into the client before the ID check, so an empty ID still changes
            // the passed object but leaves the window open.
            foreach (string field in Fields)
                typeof(MinecraftClient).GetField(field).SetValue(Client, Boxes[field].Text.Trim());
            if (Client.ID == string.Empty)
                return;
            // A new client gets empty download lists and a game jar named after its ID; for
            // example, ID vanilla gives vanilla.jar.
            Client.Download = Client.Download ?? new Download
            {
                Required = new Required { libraries = new List<MinecraftFile>(), natives = new List<MinecraftFile>(), mods = new List<MinecraftFile>() },
                Optional = new List<MinecraftFile>()
            };
            Client.minecraftClient = Client.minecraftClient ?? new MinecraftFile { File = Client.ID + ".jar" };
            Directory.CreateDirectory(Client.Directory);
            // On failure the window stays open so the user can try again.
            if (Client.Save())
                DialogResult = true;
            else
                MessageBox.Show("Не удалось сохранить клиент.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
