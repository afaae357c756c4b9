/*
 * Provides the window of a tool that turns text IDE definition files into binary YTYP archetype
 * files. Clicking Convert checks the folder and distance fields. Then, for each top-level .ide
 * file, a new MapFile parses the objs and tobj sections into Entidad and EntidadNoche records.
 * Each record loads its .ydr model from the YDR folder to take its bounds, falling back to
 * default.ydr and listing the name as missing. Guardar then builds one archetype per record,
 * hashes the names with JenkHash and writes one .ytyp per IDE file. The nested classes reach the
 * text boxes through the static AppWindow, so the window must be constructed before any MapFile is
 * used.
 */
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using SharpDX;
using CodeWalker.GameFiles;

namespace IDE2YTYPGUI2
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stores this instance in AppWindow once the XAML controls exist, because MapFile and its
        /// record classes read the folder and distance boxes and append to the missing-models box
        /// through that field.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            AppWindow = this;
        }

        /// <summary>
        /// One worker shared by every window; RunWorkerAsync throws InvalidOperationException if it
        /// is still busy when Convert is clicked again.
        /// </summary>
        public static BackgroundWorker bw = new BackgroundWorker();

        public void BtnConvert_Click(object sender, RoutedEventArgs e)
        {
            bw.RunWorkerAsync();
            // The conversion runs here on the UI thread, so the window stops responding and status
            // changes are not redrawn until every file has been processed.
            HacerCosas();
        }

        /// <summary>
        /// Validates the inputs in order and returns at the first failure after showing a message.
        /// It then converts each IDE file in turn, calling Cargar before Guardar, because Guardar
        /// writes only what Cargar collected.
        /// </summary>
        public void HacerCosas()
        {
            string statusText = "Status:";

            string ideFolder = txtIDEFolder.Text;
            string ydrFolder = txtYDRFolder.Text;
            string outputFolder = txtOutputFolder.Text;

            string[] archivosIDE;

            // An empty IDE path is caught before the existence check; focus goes back to the IDE
            // box for both errors.
            if (ideFolder == "")
            {
                MessageBox.Show("No IDE directory selected");
                txtIDEFolder.Focus();
                return;
            }
            else if (!Directory.Exists(ideFolder))
            {
                MessageBox.Show("IDE directory not found");
                txtIDEFolder.Focus();
                return;
            }
            else
            {
                // Only .ide files directly in the folder are taken and subfolders are ignored;
                // with none found the count shows 0 and the loop does nothing.
                archivosIDE = Directory.GetFiles(ideFolder, "*.ide", SearchOption.TopDirectoryOnly);
            }

            // The YDR and output folders are only checked for being empty. A nonexistent YDR
            // folder makes every model fall back to default.ydr, while File.WriteAllBytes in
            // Guardar needs the output folder to exist.
            if (ydrFolder == "")
            {
                MessageBox.Show("No YDR directory selected");
                return;
            }

            if (outputFolder == "")
            {
                MessageBox.Show("No Output directory selected");
                return;
            }

            // Both distances are parsed with the invariant culture, so a dot is the decimal
            // separator: "100.5" passes and "100,5" fails. Guardar parses the same boxes again for
            // each archetype.
            if (!float.TryParse(txtLodDist.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) || !float.TryParse(txtTextDist.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                MessageBox.Show("lodDist and HD texture distance must be numbers, e.g. 100.5");
                return;
            }

            MessageBox.Show($"{archivosIDE.Length} IDE files detected");
            foreach (string ide in archivosIDE)
            {
                txtStatus.Content = statusText + " Converting " + ide;
                txtStatus.Foreground = new SolidColorBrush(Colors.ForestGreen);
                // A fresh MapFile per IDE file keeps one file's entries out of the next file's
                // YTYP; the output name comes from NombreYTYP set in Cargar.
                var mapFile = new MapFile();
                mapFile.Cargar(ide);
                mapFile.Guardar(ide);
                // Set after each file, so once the last file is written the status reads "All
                // done."
                txtStatus.Content = statusText + " All done.";
                txtStatus.Foreground = new SolidColorBrush(Colors.LawnGreen);
            }
        }

        /// <summary>
        /// Copies whatever path the dialog holds after it closes into the IDE box; the dialog
        /// result is not checked.
        /// </summary>
        public void BtnBwIDE_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog ventanaFolder = new VistaFolderBrowserDialog();
            ventanaFolder.ShowDialog();
            txtIDEFolder.Text = ventanaFolder.SelectedPath;
        }

        /// <summary>
        /// Same as the IDE browser, for the YDR folder that datosYDR reads models from.
        /// </summary>
        public void BtnBwYDR_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog ventanaFolder = new VistaFolderBrowserDialog();
            ventanaFolder.ShowDialog();
            txtYDRFolder.Text = ventanaFolder.SelectedPath;
        }

        /// <summary>
        /// Same as the IDE browser, for the folder Guardar writes into.
        /// </summary>
        public void BtnBwOPT_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog ventanaFolder = new VistaFolderBrowserDialog();
            ventanaFolder.ShowDialog();
            txtOutputFolder.Text = ventanaFolder.SelectedPath;
        }

        /// <summary>
        /// Ends the whole application, not just this window.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            App.Current.Shutdown();
        }

        /// <summary>
        /// Lets the window be moved by dragging this element; DragMove needs the left mouse button
        /// to be down.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Recta_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Set by the constructor; every control access from MapFile and its record classes goes
        /// through it.
        /// </summary>
        public static MainWindow AppWindow;

        private void minimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Shows the usage steps of the model pipeline that ends with this conversion, including
        /// the note that missing models appear in the missing-models box.
        /// </summary>
        private void help(object sender, RoutedEventArgs e)
        {
            MessageBox.Show($"Tool made by ValsaRo, Elriria\nPlease report any crash or bug occurred\nUsage:" +
                $"\n1- Extract the IDE files from the map you want.\n2- Import the DFF models into a program that supports them, " +
                $"I recommend using KAM's GTA Scripts (2018) for 3DS Max.\n3- Export any of the imported models in a FBX file." +
                $"\n4- Use a Batch exporter to export all models as FBX in mass, I recommend using Batch Export/Import by Alex Sample." +
                $"\n5- Once you have all .FBX exported, use CodeWalker v30 dev13 explorer to convert them into ydr" +
                $"\n6- Extract all resulting .YDR in a folder" +
                $"\n7- Open IDE2YTP and set lodDist and HDTexturesDist (Default values should be enough)" +
                $"\n8- Set the folders (IDE, YDR and Output)" +
                $"\n9- Click Convert and wait, don't panic if the program looks frozen, it's processing" +
                $"\nYou'll get generated YTYP files ready for use (Keep in mind that if there's a missing model, it will be shown in Missing Models box)");
        }

        /// <summary>
        /// Holds the entries parsed from one IDE file and turns them into one YTYP file.
        /// </summary>
        public class MapFile
        {
            /// <summary>
            /// Lowercased IDE file name without extension, used both as the output file name and,
            /// once hashed, as the YTYP name.
            /// </summary>
            public string NombreYTYP { get; set; } = string.Empty;

            /// <summary>
            /// Entries from objs sections become plain archetypes and entries from tobj sections
            /// become time archetypes.
            /// </summary>
            public List<Entidad> TodasLasEntidades { get; set; } = new List<Entidad>();
            public List<EntidadNoche> TodasLasEntidadesNocturnas { get; set; } = new List<EntidadNoche>();

            /// <summary>
            /// Walks the lines with two flags marking the open section. A header opens a section,
            /// end closes it, and each other non-comment line inside a section becomes one record.
            /// Non-empty lines outside any section are ignored.
            /// </summary>
            public void Cargar(string idefile)
            {
                // The header is written before parsing because record constructors append missing
                // model names beneath it as lines are read, e.g. "C:\maps\Docks.ide" gives
                // "Docks.ide has the following missing files:".
                AppWindow.txtMissing.AppendText($"{idefile.Split('\\').Last()} has the following missing files: \n");
                // "C:\maps\Docks.ide" gives "docks".
                NombreYTYP = Path.GetFileNameWithoutExtension(idefile).ToLowerInvariant();
                string[] todasLasLineas = File.ReadAllLines(idefile);
                bool procesarObjs = false;
                bool procesarTobj = false;
                foreach (string linea in todasLasLineas)
                {
                    string trimmedLine = linea.Trim();
                    if (!string.IsNullOrEmpty(trimmedLine))
                    {
                        // Headers are only recognised outside a section; inside one, a line
                        // starting with objs or tobj is parsed as an entry.
                        if (!procesarObjs && !procesarTobj)
                        {
                            if (trimmedLine.StartsWith("objs"))
                            {
                                procesarObjs = true;
                                continue;
                            }
                            if (trimmedLine.StartsWith("tobj"))
                            {
                                procesarTobj = true;
                                continue;
                            }
                        }
                        // Comment lines are skipped in every state.
                        if (!trimmedLine.StartsWith("#"))
                        {
                            // end closes whichever section is open; an end seen outside any
                            // section is ignored.
                            if (trimmedLine.StartsWith("end") && (procesarObjs || procesarTobj))
                            {
                                procesarObjs = false;
                                procesarTobj = false;
                            }
                            else
                            {
                                if (procesarObjs)
                                {
                                    // The constructor loads the model at once, so all model reads
                                    // happen during parsing rather than in Guardar.
                                    Entidad entidad = new Entidad(trimmedLine);
                                    TodasLasEntidades.Add(entidad);
                                }
                                if (procesarTobj)
                                {
                                    EntidadNoche entidadNoche = new EntidadNoche(trimmedLine);
                                    TodasLasEntidadesNocturnas.Add(entidadNoche);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Builds one archetype per parsed record, fills an in-memory YTYP with them,
            /// serialises it and writes the bytes. The argument is not used for the output path.
            /// </summary>
            public void Guardar(string ytypfile)
            {
                YtypFile ytypfilexml = new YtypFile();

                List<Archetype> archetypes = new List<Archetype>();

                foreach (Entidad g in TodasLasEntidades)
                {
                    Archetype archl = new Archetype();

                    // SharpDX vectors assembled from the bounds copied out of the model in
                    // datosYDR.
                    Vector3 bbMaxXV3 = new Vector3 { X = g.bbMaxX, Y = g.bbMaxY, Z = g.bbMaxZ };
                    Vector3 bbMinXV3 = new Vector3 { X = g.bbMinX, Y = g.bbMinY, Z = g.bbMinZ };
                    Vector3 bsCentreXV3 = new Vector3 { X = g.bsCentreX, Y = g.bsCentreY, Z = g.bsCentreZ };

                    archl._BaseArchetypeDef.bbMax = bbMaxXV3;
                    archl._BaseArchetypeDef.bbMin = bbMinXV3;
                    archl._BaseArchetypeDef.bsCentre = bsCentreXV3;
                    archl._BaseArchetypeDef.bsRadius = g.bsRadius;

                    archl._BaseArchetypeDef.assetType = rage__fwArchetypeDef__eAssetType.ASSET_TYPE_DRAWABLE;
                    // The same flag value and drawable asset type go on every archetype, whatever
                    // the IDE line holds.
                    archl._BaseArchetypeDef.flags = 12582912;
                    // name and assetName are both the hash of the model name, tying the archetype
                    // to the .ydr of that name; the texture dictionary is the hash of the IDE's
                    // txd field.
                    archl._BaseArchetypeDef.name = JenkHash.GenHash(g.ModeloNom);
                    archl._BaseArchetypeDef.textureDictionary = JenkHash.GenHash(g.TxdName);
                    // Read from the boxes at save time, so every archetype in every file of one
                    // run gets the same distances.
                    archl._BaseArchetypeDef.lodDist = float.Parse(AppWindow.txtLodDist.Text, CultureInfo.InvariantCulture);
                    archl._BaseArchetypeDef.assetName = JenkHash.GenHash(g.ModeloNom);
                    archl._BaseArchetypeDef.hdTextureDist = float.Parse(AppWindow.txtTextDist.Text, CultureInfo.InvariantCulture);

                    archetypes.Add(archl);
                }

                foreach (EntidadNoche g in TodasLasEntidadesNocturnas)
                {
                    // Same fields as a plain archetype, nested one level deeper, plus timeFlags.
                    TimeArchetype archl = new TimeArchetype();

                    Vector3 bbMaxXV3 = new Vector3 { X = g.bbMaxX, Y = g.bbMaxY, Z = g.bbMaxZ };
                    Vector3 bbMinXV3 = new Vector3 { X = g.bbMinX, Y = g.bbMinY, Z = g.bbMinZ };
                    Vector3 bsCentreXV3 = new Vector3 { X = g.bsCentreX, Y = g.bsCentreY, Z = g.bsCentreZ };

                    archl._TimeArchetypeDef._BaseArchetypeDef.bbMax = bbMaxXV3;
                    archl._TimeArchetypeDef._BaseArchetypeDef.bbMin = bbMinXV3;
                    archl._TimeArchetypeDef._BaseArchetypeDef.bsCentre = bsCentreXV3;
                    archl._TimeArchetypeDef._BaseArchetypeDef.bsRadius = g.bsRadius;

                    archl._TimeArchetypeDef._BaseArchetypeDef.textureDictionary = JenkHash.GenHash(g.TxdName);
                    archl._TimeArchetypeDef._BaseArchetypeDef.lodDist = float.Parse(AppWindow.txtLodDist.Text, CultureInfo.InvariantCulture);
                    archl._TimeArchetypeDef._BaseArchetypeDef.flags = 12582912;
                    archl._TimeArchetypeDef._BaseArchetypeDef.name = JenkHash.GenHash(g.ModeloNom);

                    // Every tobj entry gets the same fixed timeFlags value; no columns beyond the
                    // name and txd are read from the IDE line.
                    archl._TimeArchetypeDef._TimeArchetypeDef.timeFlags = 33030175;

                    archl._TimeArchetypeDef._BaseArchetypeDef.assetType = rage__fwArchetypeDef__eAssetType.ASSET_TYPE_DRAWABLE;


                    archl._TimeArchetypeDef._BaseArchetypeDef.assetName = JenkHash.GenHash(g.ModeloNom);
                    archl._TimeArchetypeDef._BaseArchetypeDef.hdTextureDist = float.Parse(AppWindow.txtTextDist.Text, CultureInfo.InvariantCulture);

                    archetypes.Add(archl);
                }

                // Plain archetypes come first in file order, followed by the time archetypes.
                ytypfilexml.AllArchetypes = archetypes.ToArray();
                ytypfilexml.NameHash = JenkHash.GenHash(NombreYTYP);

                byte[] ytypbytes = ytypfilexml.Save();
                // The path is the output box, a backslash, NombreYTYP and ".ytyp", e.g. "out" and
                // "docks" give "out\docks.ytyp". An existing file with that name is overwritten.
                File.WriteAllBytes(MainWindow.AppWindow.txtOutputFolder.Text + "\\" + NombreYTYP + ".ytyp", ytypbytes);
            }

            /// <summary>
            /// One objs line. Only the second and third comma-separated fields are read, and the
            /// bounds come from the model file.
            /// </summary>
            public class Entidad
            {
                public string IDEstr { get; set; }
                public string ModeloNom { get; set; }
                public string TxdName { get; set; }
                public string YdrFolder { get; set; }
                public float bbMinX { get; set; }
                public float bbMinY { get; set; }
                public float bbMinZ { get; set; }
                public float bbMaxX { get; set; }
                public float bbMaxY { get; set; }
                public float bbMaxZ { get; set; }
                public float bsCentreX { get; set; }
                public float bsCentreY { get; set; }
                public float bsCentreZ { get; set; }
                public float bsRadius { get; set; }
                public string story { get; set; }
                /// <summary>
                /// For a line "1234, barrel01, props, 100, 0", ModeloNom is "barrel01" and TxdName
                /// is "props".
                /// </summary>
                public Entidad(string idestr)
                {
                    IDEstr = idestr; 
                    string[] partesLinea = idestr.Split(',');
                    // A line with fewer than three fields throws IndexOutOfRangeException, which
                    // leaves Cargar unhandled.
                    ModeloNom = partesLinea[1].Trim();
                    TxdName = partesLinea[2].Trim();

                    // The bound properties are still zero here. datosYDR overwrites its parameter
                    // copies in either branch and stores the results back in the properties.
                    datosYDR(ModeloNom, bbMinX, bbMinY, bbMinZ, bbMaxX, bbMaxY, bbMaxZ, bsCentreX, bsCentreY, bsCentreZ, bsRadius);
                }

                /// <summary>
                /// Loads the template and then the named model, takes the drawable's box, sphere
                /// centre and radius from whichever succeeded, and assigns them to the properties.
                /// </summary>
                public void datosYDR(string ydrname, float BbMinX, float BbMinY, float BbMinZ, float BbMaxX, float BbMaxY, float BbMaxZ, float BsCentreX, float BsCentreY, float BsCentreZ, float BsRadius)
                {
                    YdrFile ydrtemp = new YdrFile();
                    // default.ydr is read from the working directory before the try, so a failure
                    // to load it is not caught here and stops the conversion.
                    byte[] ydrtempbytes = File.ReadAllBytes("default.ydr");
                    RpfFile.LoadResourceFile(ydrtemp, ydrtempbytes, 165);

                    // Any exception while reading or loading the model, not only a missing file,
                    // leads to the catch.
                    try
                    {
                        YdrFile ydrfile = new YdrFile();
                        // A YDR folder "ydr" and model "barrel01" give "ydr\barrel01.ydr".
                        byte[] ydrFileBytes = File.ReadAllBytes(AppWindow.txtYDRFolder.Text + "\\" + ydrname + ".ydr");
                        RpfFile.LoadResourceFile(ydrfile, ydrFileBytes, 165);

                        BbMaxX = ydrfile.Drawable.BoundingBoxMax.X;
                        BbMaxY = ydrfile.Drawable.BoundingBoxMax.Y;
                        BbMaxZ = ydrfile.Drawable.BoundingBoxMax.Z;
                        BbMinX = ydrfile.Drawable.BoundingBoxMin.X;
                        BbMinY = ydrfile.Drawable.BoundingBoxMin.Y;
                        BbMinZ = ydrfile.Drawable.BoundingBoxMin.Z;
                        BsCentreX = ydrfile.Drawable.BoundingCenter.X;
                        BsCentreY = ydrfile.Drawable.BoundingCenter.Y;
                        BsCentreZ = ydrfile.Drawable.BoundingCenter.Z;
                        BsRadius = ydrfile.Drawable.BoundingSphereRadius;
                    }
                    catch (Exception)
                    {
                        // The model name is listed under the current IDE's header and the template
                        // bounds are used, so the archetype is still written.
                        MainWindow.AppWindow.txtMissing.AppendText(ydrname + "\n");
                        BbMaxX = ydrtemp.Drawable.BoundingBoxMax.X;
                        BbMaxY = ydrtemp.Drawable.BoundingBoxMax.Y;
                        BbMaxZ = ydrtemp.Drawable.BoundingBoxMax.Z;
                        BbMinX = ydrtemp.Drawable.BoundingBoxMin.X;
                        BbMinY = ydrtemp.Drawable.BoundingBoxMin.Y;
                        BbMinZ = ydrtemp.Drawable.BoundingBoxMin.Z;
                        BsCentreX = ydrtemp.Drawable.BoundingCenter.X;
                        BsCentreY = ydrtemp.Drawable.BoundingCenter.Y;
                        BsCentreZ = ydrtemp.Drawable.BoundingCenter.Z;
                        BsRadius = ydrtemp.Drawable.BoundingSphereRadius;
                    }

                    // Copies the chosen bounds into the properties that Guardar reads.
                    bbMaxX = BbMaxX;
                    bbMaxY = BbMaxY;
                    bbMaxZ = BbMaxZ;
                    bbMinX = BbMinX;
                    bbMinY = BbMinY;
                    bbMinZ = BbMinZ;
                    bsRadius = BsRadius;
                    bsCentreX = BsCentreX;
                    bsCentreY = BsCentreY;
                    bsCentreZ = BsCentreZ;
                }
            }
            /// <summary>
            /// One tobj line, parsed and given bounds exactly as Entidad does.
            /// </summary>
            public class EntidadNoche
            {
                public string IDEstr { get; set; }
                public string ModeloNom { get; set; }
                public string TxdName { get; set; }
                public float bbMinX { get; set; }
                public float bbMinY { get; set; }
                public float bbMinZ { get; set; }
                public float bbMaxX { get; set; }
                public float bbMaxY { get; set; }
                public float bbMaxZ { get; set; }
                public float bsCentreX { get; set; }
                public float bsCentreY { get; set; }
                public float bsCentreZ { get; set; }
                public float bsRadius { get; set; }

                /// <summary>
                /// Only the second and third comma fields are read; fewer than three fields throws
                /// out of Cargar.
                /// </summary>
                public EntidadNoche(string idestr)
                {
                    IDEstr = idestr;
                    string[] textline = idestr.Split(',');
                    ModeloNom = textline[1].Trim();
                    TxdName = textline[2].Trim();

                    datosYDR(ModeloNom, bbMinX, bbMinY, bbMinZ, bbMaxX, bbMaxY, bbMaxZ, bsCentreX, bsCentreY, bsCentreZ, bsRadius);
                }

                /// <summary>
                /// Same template fallback and missing-model reporting as Entidad.datosYDR.
                /// </summary>
                public void datosYDR(string ydrname, float BbMinX, float BbMinY, float BbMinZ, float BbMaxX, float BbMaxY, float BbMaxZ, float BsCentreX, float BsCentreY, float BsCentreZ, float BsRadius)
                {
                    YdrFile ydrtemp = new YdrFile();
                    // Loaded outside the try, so a missing default.ydr stops the conversion here
                    // as well.
                    byte[] ydrtempbytes = File.ReadAllBytes("default.ydr");
                    RpfFile.LoadResourceFile(ydrtemp, ydrtempbytes, 165);

                    try
                    {
                        YdrFile ydrfile = new YdrFile();
                        byte[] ydrFileBytes = File.ReadAllBytes(AppWindow.txtYDRFolder.Text + "\\" + ydrname + ".ydr");
                        RpfFile.LoadResourceFile(ydrfile, ydrFileBytes, 165);

                        BbMaxX = ydrfile.Drawable.BoundingBoxMax.X;
                        BbMaxY = ydrfile.Drawable.BoundingBoxMax.Y;
                        BbMaxZ = ydrfile.Drawable.BoundingBoxMax.Z;
                        BbMinX = ydrfile.Drawable.BoundingBoxMin.X;
                        BbMinY = ydrfile.Drawable.BoundingBoxMin.Y;
                        BbMinZ = ydrfile.Drawable.BoundingBoxMin.Z;
                        BsCentreX = ydrfile.Drawable.BoundingCenter.X;
                        BsCentreY = ydrfile.Drawable.BoundingCenter.Y;
                        BsCentreZ = ydrfile.Drawable.BoundingCenter.Z;
                        BsRadius = ydrfile.Drawable.BoundingSphereRadius;
                    }
                    catch (Exception)
                    {
                        MainWindow.AppWindow.txtMissing.AppendText(ydrname + "\n");
                        BbMaxX = ydrtemp.Drawable.BoundingBoxMax.X;
                        BbMaxY = ydrtemp.Drawable.BoundingBoxMax.Y;
                        BbMaxZ = ydrtemp.Drawable.BoundingBoxMax.Z;
                        BbMinX = ydrtemp.Drawable.BoundingBoxMin.X;
                        BbMinY = ydrtemp.Drawable.BoundingBoxMin.Y;
                        BbMinZ = ydrtemp.Drawable.BoundingBoxMin.Z;
                        BsCentreX = ydrtemp.Drawable.BoundingCenter.X;
                        BsCentreY = ydrtemp.Drawable.BoundingCenter.Y;
                        BsCentreZ = ydrtemp.Drawable.BoundingCenter.Z;
                        BsRadius = ydrtemp.Drawable.BoundingSphereRadius;
                    }

                    bbMaxX = BbMaxX;
                    bbMaxY = BbMaxY;
                    bbMaxZ = BbMaxZ;
                    bbMinX = BbMinX;
                    bbMinY = BbMinY;
                    bbMinZ = BbMinZ;
                    bsRadius = BsRadius;
                    bsCentreX = BsCentreX;
                    bsCentreY = BsCentreY;
                    bsCentreZ = BsCentreZ;
                }
            }
        }
    }
}
