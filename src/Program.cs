/*
 * Turns each line of a tab-separated list file into a small Windows launcher executable, each with
 * its own icon. For every line it writes a C# source file, builds an icon file from a matching
 * catalogue image or from a built-in resource, and runs the newest csc.exe found under the .NET
 * Framework folder to compile the two into ExeFolder. The working files x.cs and x.ico are shared
 * by every line, so each compile is waited on before the next line overwrites them. When the list
 * is done, the working files and the list itself are deleted.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Diagnostics;

namespace PS2LunchExeCreator {
  class Program {
    /// <summary>
    /// Nothing happens unless at least one csc.exe exists and the list file is in the current
    /// directory.
    /// </summary>
    static void Main(string[] args) {
      string startCode = "using System;\nnamespace PS2LunchExe\n{\nclass Program\n{\nstatic void Main(string[] args)\n{\nString startDirectory=@\"" + Directory.GetCurrentDirectory() + "\";\nString arguments=\"\\\"\"+@\"";
      string endCode = "\"+\"\\\"\";\nSystem.IO.Directory.SetCurrentDirectory(startDirectory);\nSystem.Diagnostics.ProcessStartInfo psInfo = new System.Diagnostics.ProcessStartInfo(startDirectory+@\"\\PS2Lunch.exe\", arguments);\npsInfo.CreateNoWindow = true;\npsInfo.UseShellExecute = false;\nSystem.Diagnostics.Process p = System.Diagnostics.Process.Start(psInfo);\np.WaitForExit();}\n}\n}\n";
      string frameworkPath = Environment.GetEnvironmentVariable("SystemRoot") + "\\Microsoft.Net\\Framework";
      string inputPath = "PS2LunchCompileList.txt";
      string outputFolder = "ExeFolder";
      string[] cscPathArray = Directory.GetFiles(frameworkPath,"csc.exe",SearchOption.AllDirectories);
      var comparer = StringComparer.OrdinalIgnoreCase;
      Array.Sort(cscPathArray,comparer);
      char[] invalids = Path.GetInvalidFileNameChars();
      if ((cscPathArray.Length > 0) && File.Exists(inputPath)) {
        StreamReader sr = new StreamReader(inputPath);
        // Each launcher is written into this folder.
        if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
        string line;
        while ((line = sr.ReadLine()) != null) {
          // Column 0 is the output name, column 1 the launcher arguments and column 2 the image
          // name prefix. A line with fewer than three tab-separated columns is skipped.
          var compileInformation = line.Split('\t');
          if (compileInformation.Length < 3) continue;
          // The same x.cs is overwritten for every list line, since append is false.
          var sw = new StreamWriter("x.cs", false);
          // Every character that is illegal in a file name becomes '_' in the output name, so
          // "A:B" yields A_B.exe.
          for (int i = 0; i < invalids.Length; i++) {
            compileInformation[0] = compileInformation[0].Replace(invalids[i],'_');
          }
          // Quotes are doubled because the arguments land inside a verbatim @"..." literal, where
          // "" stands for one quote. For example, a"b becomes a""b in the source.
          sw.Write(startCode+compileInformation[1].Replace("\"","\"\"")+endCode);
          sw.Close();
          string imagePath = "";
          // Catalogue files whose names start with column 2 are taken in sorted order. The first
          // with a .jpg, .jpeg, .gif, .bmp or .png extension, in any letter case, wins. An empty
          // prefix or a missing folder leaves imagePath empty, and the built-in icon is used
          // instead.
          if ((compileInformation[2].Length > 0) && (Directory.Exists(@"ImageCatalogue"))) {
            var imagePathArray = Directory.GetFiles(@"ImageCatalogue",compileInformation[2]+"*.*");
            Array.Sort(imagePathArray,comparer);
            for (int i = 0; i < imagePathArray.Length; i++) {
              if ((Path.GetExtension(imagePathArray[i]).ToLower() == ".jpg")||(Path.GetExtension(imagePathArray[i]).ToLower() == ".jpeg")||(Path.GetExtension(imagePathArray[i]).ToLower() == ".gif")||(Path.GetExtension(imagePathArray[i]).ToLower() == ".bmp")||(Path.GetExtension(imagePathArray[i]).ToLower() == ".png")) {
                imagePath = imagePathArray[i];
                break;
              }
            }
          }
          if (imagePath != "") {
            System.Drawing.Bitmap imagebmp = new System.Drawing.Bitmap(imagePath);
            var newImage256x256 = new System.Drawing.Bitmap(256, 256, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var newImage128x128 = new System.Drawing.Bitmap(128, 128, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var newImage96x96 = new System.Drawing.Bitmap(96, 96, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var newImage48x48 = new System.Drawing.Bitmap(48, 48, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var newImage32x32 = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var newImage24x24 = new System.Drawing.Bitmap(24, 24, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var newImage16x16 = new System.Drawing.Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Graphics new256 = System.Drawing.Graphics.FromImage(newImage256x256);
            System.Drawing.Graphics new128 = System.Drawing.Graphics.FromImage(newImage128x128);
            System.Drawing.Graphics new96 = System.Drawing.Graphics.FromImage(newImage96x96);
            System.Drawing.Graphics new48 = System.Drawing.Graphics.FromImage(newImage48x48);
            System.Drawing.Graphics new32 = System.Drawing.Graphics.FromImage(newImage32x32);
            System.Drawing.Graphics new24 = System.Drawing.Graphics.FromImage(newImage24x24);
            System.Drawing.Graphics new16 = System.Drawing.Graphics.FromImage(newImage16x16);
            new256.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            new128.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            new96.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            new48.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            new32.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            new24.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            new16.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            // The image is scaled to fit each square and centred on a transparent background. For
            // a 400x200 image at 256, the y offset is (400-200)*128/400 = 64 and the height is
            // 200*256/400 = 128. A square image takes the else branch with offset 0 and full size.
            if (imagebmp.Width > imagebmp.Height) {
              new256.DrawImage(imagebmp,0,(imagebmp.Width-imagebmp.Height)*128/imagebmp.Width,256,imagebmp.Height*256/imagebmp.Width);
              new128.DrawImage(imagebmp,0,(imagebmp.Width-imagebmp.Height)*64/imagebmp.Width,128,imagebmp.Height*128/imagebmp.Width);
              new96.DrawImage(imagebmp,0,(imagebmp.Width-imagebmp.Height)*48/imagebmp.Width,96,imagebmp.Height*96/imagebmp.Width);
              new48.DrawImage(imagebmp,0,(imagebmp.Width-imagebmp.Height)*24/imagebmp.Width,48,imagebmp.Height*48/imagebmp.Width);
              new32.DrawImage(imagebmp,0,(imagebmp.Width-imagebmp.Height)*16/imagebmp.Width,32,imagebmp.Height*32/imagebmp.Width);
              new24.DrawImage(imagebmp,0,(imagebmp.Width-imagebmp.Height)*12/imagebmp.Width,24,imagebmp.Height*24/imagebmp.Width);
              new16.DrawImage(imagebmp,0,(imagebmp.Width-imagebmp.Height)*8/imagebmp.Width,16,imagebmp.Height*16/imagebmp.Width);
            } else {
              new256.DrawImage(imagebmp,(imagebmp.Height-imagebmp.Width)*128/imagebmp.Height,0,imagebmp.Width*256/imagebmp.Height,256);
              new128.DrawImage(imagebmp,(imagebmp.Height-imagebmp.Width)*64/imagebmp.Height,0,imagebmp.Width*128/imagebmp.Height,128);
              new96.DrawImage(imagebmp,(imagebmp.Height-imagebmp.Width)*48/imagebmp.Height,0,imagebmp.Width*96/imagebmp.Height,96);
              new48.DrawImage(imagebmp,(imagebmp.Height-imagebmp.Width)*24/imagebmp.Height,0,imagebmp.Width*48/imagebmp.Height,48);
              new32.DrawImage(imagebmp,(imagebmp.Height-imagebmp.Width)*16/imagebmp.Height,0,imagebmp.Width*32/imagebmp.Height,32);
              new24.DrawImage(imagebmp,(imagebmp.Height-imagebmp.Width)*12/imagebmp.Height,0,imagebmp.Width*24/imagebmp.Height,24);
              new16.DrawImage(imagebmp,(imagebmp.Height-imagebmp.Width)*8/imagebmp.Height,0,imagebmp.Width*16/imagebmp.Height,16);
            }
            var ms256 = new MemoryStream();
            var ms128 = new MemoryStream();
            var ms96 = new MemoryStream();
            var ms48 = new MemoryStream();
            var ms32 = new MemoryStream();
            var ms24 = new MemoryStream();
            var ms16 = new MemoryStream();
            // Only the 256 size is kept as PNG. The smaller sizes are saved as BMP so their pixel
            // data can be copied straight into the icon.
            newImage256x256.Save(ms256, System.Drawing.Imaging.ImageFormat.Png);
            newImage128x128.Save(ms128, System.Drawing.Imaging.ImageFormat.Bmp);
            newImage96x96.Save(ms96, System.Drawing.Imaging.ImageFormat.Bmp);
            newImage48x48.Save(ms48, System.Drawing.Imaging.ImageFormat.Bmp);
            newImage32x32.Save(ms32, System.Drawing.Imaging.ImageFormat.Bmp);
            newImage24x24.Save(ms24, System.Drawing.Imaging.ImageFormat.Bmp);
            newImage16x16.Save(ms16, System.Drawing.Imaging.ImageFormat.Bmp);
            // The source image and the drawing objects are released once the memory streams hold
            // the encoded bytes.
            imagebmp.Dispose();
            new256.Dispose(); new128.Dispose(); new96.Dispose(); new48.Dispose(); new32.Dispose(); new24.Dispose(); new16.Dispose();
            newImage256x256.Dispose(); newImage128x128.Dispose(); newImage96x96.Dispose(); newImage48x48.Dispose(); newImage32x32.Dispose(); newImage24x24.Dispose(); newImage16x16.Dispose();
            // The total is the PNG length plus one slot per BMP size plus 6+112 = 118 header
            // bytes, which matches iconHeader.Length. For the 128 size, the slot is 65576 copied
            // bytes followed by a 2048-byte tail that stays zero.
            var iconContent = new byte[ms256.Length+1064+64+2344+96+4136+128+9256+384+36904+1152+65576+2048+6+112];
            var iconHeader = new byte[]{0,0,1,0,7,0,0,0,
                                        0,0,1,0,32,0,82,3,
                                        0,0,118,0,0,0,128,128,
                                        0,0,1,0,32,0,40,8,
                                        1,0,62,210,0,0,96,96,
                                        0,0,1,0,32,0,168,148,
                                        0,0,22,66,0,0,48,48,
                                        0,0,1,0,32,0,168,37,
                                        0,0,238,29,0,0,32,32,
                                        0,0,1,0,32,0,168,16,
                                        0,0,198,13,0,0,24,24,
                                        0,0,1,0,32,0,136,9,
                                        0,0,158,4,0,0,16,16,
                                        0,0,1,0,32,0,104,4,
                                        0,0,118,0,0,0};
            // Each BMP stream is copied without its 14-byte file header. Each slot begins where
            // the previous slot's copy and zero tail end, so 67742 = 118 + 65576 + 2048 and 105798
            // = 67742 + 36904 + 1152.
            Buffer.BlockCopy(iconHeader,0,iconContent,0,iconHeader.Length);
            Buffer.BlockCopy(ms256.ToArray(),0,iconContent,118,ms256.ToArray().Length);
            Buffer.BlockCopy(ms128.ToArray(),14,iconContent,118+ms256.ToArray().Length,ms128.ToArray().Length-14);
            Buffer.BlockCopy(ms96.ToArray(),14,iconContent,67742+ms256.ToArray().Length,ms96.ToArray().Length-14);
            Buffer.BlockCopy(ms48.ToArray(),14,iconContent,105798+ms256.ToArray().Length,ms48.ToArray().Length-14);
            Buffer.BlockCopy(ms32.ToArray(),14,iconContent,115438+ms256.ToArray().Length,ms32.ToArray().Length-14);
            Buffer.BlockCopy(ms24.ToArray(),14,iconContent,119702+ms256.ToArray().Length,ms24.ToArray().Length-14);
            Buffer.BlockCopy(ms16.ToArray(),14,iconContent,122142+ms256.ToArray().Length,ms16.ToArray().Length-14);
            // The height field at byte 8 of each copied bitmap header is doubled, as the icon
            // format expects. For example, 16 becomes 32. For 128 the result, 256, needs two
            // bytes: 0 at byte 8 and 1 at byte 9.
            iconContent[122142+ms256.ToArray().Length+8] = 32;
            iconContent[119702+ms256.ToArray().Length+8] = 48;
            iconContent[115438+ms256.ToArray().Length+8] = 64;
            iconContent[105798+ms256.ToArray().Length+8] = 96;
            iconContent[67742+ms256.ToArray().Length+8] = 192;
            iconContent[118+ms256.ToArray().Length+8] = 0;
            iconContent[118+ms256.ToArray().Length+9] = 1;
            // The directory's size field at byte 14 and the offset fields at 34, 50, 66, 82, 98
            // and 114 (16 apart) depend on the PNG length, so they are filled in here.
            var pngSize = BitConverter.GetBytes(ms256.ToArray().Length);
            Buffer.BlockCopy(pngSize,0,iconContent,14,4);
            var fileOffset = BitConverter.GetBytes(118+ms256.ToArray().Length);
            Buffer.BlockCopy(fileOffset,0,iconContent,34,4);
            fileOffset = BitConverter.GetBytes(67742+ms256.ToArray().Length);
            Buffer.BlockCopy(fileOffset,0,iconContent,50,4);
            fileOffset = BitConverter.GetBytes(105798+ms256.ToArray().Length);
            Buffer.BlockCopy(fileOffset,0,iconContent,66,4);
            fileOffset = BitConverter.GetBytes(115438+ms256.ToArray().Length);
            Buffer.BlockCopy(fileOffset,0,iconContent,82,4);
            fileOffset = BitConverter.GetBytes(119702+ms256.ToArray().Length);
            Buffer.BlockCopy(fileOffset,0,iconContent,98,4);
            fileOffset = BitConverter.GetBytes(122142+ms256.ToArray().Length);
            Buffer.BlockCopy(fileOffset,0,iconContent,114,4);
            // Deletion is tried up to three times, one second apart, and every failure is ignored.
            // If the file still exists, CreateNew below throws and ends the run.
            if (File.Exists(@"x.ico")) {
              try { 
                File.Delete(@"x.ico");
              } catch {
                System.Threading.Thread.Sleep(1000);
                try {
                  File.Delete(@"x.ico");
                } catch {
                  System.Threading.Thread.Sleep(1000);
                  try {
                    File.Delete(@"x.ico");
                  } catch {}
                }
              }
            }
            // The fresh x.ico overwrites whatever icon the previous list line left behind.
            var fs = new FileStream(@"x.ico", FileMode.CreateNew);
            fs.Write(iconContent, 0, iconContent.Length);
            fs.Close();
          } else {
            if (File.Exists(@"x.ico")) {
              try { 
                File.Delete(@"x.ico");
              } catch {
                System.Threading.Thread.Sleep(1000);
                try {
                  File.Delete(@"x.ico");
                } catch {
                  System.Threading.Thread.Sleep(1000);
                  try {
                    File.Delete(@"x.ico");
                  } catch {}
                }
              }
            }
           var fs = new FileStream(@"x.ico", FileMode.CreateNew); 
           Properties.Resources.PS2Lunch.Save(fs);
            fs.Close();
          }
          // The winexe target builds a launcher with no console window. System.dll is referenced
          // from the same framework folder as the chosen compiler.
          ProcessStartInfo psInfo = new ProcessStartInfo(cscPathArray[cscPathArray.Length-1], "/out:\""+outputFolder+"\\"+compileInformation[0]+".exe\" /win32icon:x.ico /target:winexe /r:"+System.IO.Directory.GetParent(cscPathArray[cscPathArray.Length-1])+"\\System.dll x.cs");
          psInfo.CreateNoWindow = true;
          psInfo.UseShellExecute = false;
          Process p = System.Diagnostics.Process.Start(psInfo);
          // The compile is waited for because the next line rewrites x.cs and x.ico.
          p.WaitForExit();
        }
        // This cleanup runs once after the whole list, using the same three-try deletion pattern.
        if (File.Exists(@"x.cs")) {
          try {
            File.Delete(@"x.cs");
          } catch {
            System.Threading.Thread.Sleep(1000);
            try {
              File.Delete(@"x.cs");
            } catch {
              System.Threading.Thread.Sleep(1000);
              try {
                File.Delete(@"x.cs");
              } catch {}
            }
          }
        }
        if (File.Exists(@"x.ico")) {
          try {
            File.Delete(@"x.ico");
          } catch {
            System.Threading.Thread.Sleep(1000);
            try {
              File.Delete(@"x.ico");
            } catch {
              System.Threading.Thread.Sleep(1000);
              try {
                File.Delete(@"x.ico");
              } catch {
                System.Threading.Thread.Sleep(100);
              }
            }
          }
        }
        // The reader is closed first, because an open stream on the list file would make its
        // deletion fail.
        sr.Close();
        // The list is removed after processing, so the next run needs a new one. A failed delete
        // is ignored.
        try {
          File.Delete(inputPath);
        } catch {}
      }
    }
  }
}
