using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace NSDataSet
{
    /// <summary>
    /// CSpotInfo
    /// </summary>
    public class CSpotInfo
    {
        public double x;            // 座標x
        public double y;            // 座標y
        public double headx;        // 頭x
        public double heady;        // 頭y
        public double tailx;        // 尻x
        public double taily;        // 尻y
        public double area;     // 面積
        public double theta;        // 角度
        public double resemble; // 類似度
        public int x_min;
        public int x_max;
        public int y_min;
        public int y_max;
        public string imagename;
        public int CaseNo;
        public int No;
        public bool chain;
        public CImage hae = null;

        private string FilePath = null;

        public string Comment;

        /// <summary>
        /// 発見点画像のセーブ＆メモリ開放
        /// </summary>
        public void SaveClear()
        {
            // Does nothing to the file when no image is held, so calling this twice in a row keeps
            // the first saved file.
            if (this.hae != null)
            {
                // Removes the earlier swap file before a new name is made, so at most one file per
                // record is kept on disk.
                if (this.FilePath != null)
                    System.IO.File.Delete(this.FilePath);

                // The file name comes from a tick counter with a .csv extension, but the content
                // written by Export is XML.
                this.FilePath = NSDataSet.CImage.TickTimeCounter() + ".csv";
                this.Export(this.FilePath);

                // Dropping the image is what frees memory; Load reads it back from FilePath.
                this.hae = null;
            }

            // Runs a full collection every call, even when nothing was released.
            GC.Collect();
        }

        /// <summary>
        /// オブジェクトデータをXMLファイルに保存
        /// </summary>
        /// <param name="fname">ファイル名</param>
        public void Export(string fname)
        {
            XmlSerializer xs = new XmlSerializer(typeof(CSpotInfo));

            FileStream fs = new FileStream(fname, FileMode.Create);

            // Serializes only public members, so FilePath is not written to the file.
            xs.Serialize(fs, this);
            fs.Close();
        }

        /// <summary>
        /// データをXMLから読み込み
        /// </summary>
        /// <param name="fname">ファイル名</param>
        public void Import(string fname)
        {
            FileStream fsr = null;

            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(CSpotInfo));

                fsr = new FileStream(fname, FileMode.Open);

                XmlReaderSettings settings = new XmlReaderSettings();
                // DTD processing is prohibited and no resolver is set, so the reader fetches no
                // external entities.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;

                CSpotInfo spi = (CSpotInfo)xs.Deserialize(XmlReader.Create(fsr, settings));
                // The stream is closed here and again in finally; a second close on a FileStream
                // has no effect.
                fsr.Close();

                this.x = spi.x;
                this.y = spi.y;
                this.headx = spi.headx;
                this.heady = spi.heady;
                this.tailx = spi.tailx;
                this.taily = spi.taily;
                this.area = spi.area;
                this.x_min = spi.x_min;
                this.x_max = spi.x_max;
                this.y_min = spi.y_min;
                this.y_max = spi.y_max;
                this.imagename = spi.imagename;
                this.CaseNo = spi.CaseNo;
                this.No = spi.No;
                this.theta = spi.theta;
                this.resemble = spi.resemble;
                this.chain = spi.chain;
                // A record saved without an image reads back without one.
                this.hae = (spi.hae != null) ? spi.hae.Copy() : null;
                this.Comment = spi.Comment;
            }
            finally
            {
                // A missing or unreadable file is passed on to the caller; the stream is closed
                // either way.
                if (fsr != null)
                    fsr.Close();
            }
        }

        /// <summary>
        /// 発見点画像のメモリロード
        /// </summary>
        public void Load()
        {
            // Only acts when a swap file exists; the file is deleted even if the image is already
            // in memory. When the import fails it throws, and the file and its path are kept.
            if (this.FilePath != null)
            {
                if (this.hae == null)
                {
                    this.Import(FilePath);
                }

                File.Delete(this.FilePath);
                this.FilePath = null;
            }
        }

        /// <summary>
        /// このクラスのディープコピー
        /// </summary>
        /// <returns>ディープコピーされたこのクラスのオブジェクト</returns>
        public CSpotInfo Copy()
        {
            CSpotInfo hako = new CSpotInfo();
            hako.x = this.x;
            hako.y = this.y;
            hako.headx = this.headx;
            hako.heady = this.heady;
            hako.tailx = this.tailx;
            hako.taily = this.taily;
            hako.area = this.area;
            hako.x_min = this.x_min;
            hako.x_max = this.x_max;
            hako.y_min = this.y_min;
            hako.y_max = this.y_max;
            hako.imagename = this.imagename;
            hako.CaseNo = this.CaseNo;
            hako.No = this.No;
            hako.theta = this.theta;
            hako.resemble = this.resemble;
            hako.chain = this.chain;
            if (this.hae != null)
                hako.hae = this.hae.Copy();

            // The copy gets its own swap file, so Load or SaveClear on one object leaves the
            // other's file in place.
            if (this.FilePath != null)
            {
                hako.FilePath = NSDataSet.CImage.TickTimeCounter() + ".csv";
                File.Copy(this.FilePath, hako.FilePath);
            }

            hako.Comment = this.Comment;

            return hako;
        }
    }
}
