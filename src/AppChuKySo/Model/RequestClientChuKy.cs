/*
 * Holds the data of one signing request: a file path, maHoSo, passImg and a list of ChuKy entries,
 * each placing a signature by page number, coordinates and size, with a reason text.
 */
using System.Collections.Generic;

namespace AppChuKySo.Model
{
    class RequestClientChuKy
    {
        public string duongDanFile { get; set; }

        public string maHoSo { get; set; }

        public string passImg { get; set; }
        public List<ChuKy> lsChuKy { get; set; }
        
    }

    class ChuKy
    {
        public int idChiTiet { get; set; }
        public string lyDo { get; set; }
        public float toaDoX { get; set; }
        public float toaDoY { get; set; }
        public float chieuDai { get; set; }
        public float chieuRong { get; set; }
        public int  soTrang { get; set; }
        public string textOpChungNhan { get; set; }
    }
}
