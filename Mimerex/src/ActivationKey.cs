using System;
using System.Linq;
using System.Text;

namespace Mimerex
{
    public class ActivationKey
    {
        public string company;
        public string license;

        public void Initialize(string activationKey)
        {
            if (activationKey.Length == 0)
                throw new Exception("Produkt není aktivován.");

            // rozeberu si klic na dve
            string[] ss = activationKey.Split('/');
            if (ss.Length < 2)
                throw new Exception("Aktivační klíč je chybný.");

            company = ss[0];
            string key = ss[1];

            // zkusim nekde vyhodit vyjimku, ktera je 
            // udalosti "chybny format"
            try
            {
                // jmeno nesmi byt kratsi nez 6
                if (company.Length < 6)
                    throw new Exception();

                if (key.Length < 5)
                    throw new Exception();

                byte[] km = new byte[17];

                for (int i = 0; i < key.Length; i++)
                {
                    // uvedu klic na velka pismena
                    char ch = Char.ToUpper(key[i]);

                    // preved ho na bajt
                    byte b;
                    if (Char.IsDigit(ch))
                        b = (byte)(ch - '0');
                    else
                    {
                        // Characters below 'A' wrap to large byte values and fail the range check,
                        // so only 0-9 and A-V pass.
                        b = (byte)(ch - 'A' + 10);

                        // povolene rozmezi je od 10 do 31
                        if (b < 10 || b >= 32)
                            throw new Exception();
                    }

                    // kazdy znak nese 5 bitu, posunuju je podle indexu
                    // do dvojice bajtu

                    int tmp = b << (i * 5) % 8;
                    // Shift is (i * 5) % 8 because % binds tighter than <<; e.g. i = 3 gives shift
                    // 7 into km[1] and km[2].
                    int index = i * 5 / 8;

                    km[index] |= (byte)(tmp & 0xFF);
                    // Fits 17 bytes only for keys up to 26 characters; a longer key overflows and
                    // ends as "chybný".
                    km[index + 1] |= (byte)((tmp >> 8) & 0xFF);
                }

                // pocet platnych bajtu
                int max = key.Length * 5 / 8;

                byte last = 10;
                for (int i = 0; i < max; i++)
                {
                    // Keep the original byte, because each byte is reduced by its predecessor's
                    // original value, the first by 10.
                    byte swap = km[i];
                    km[i] -= last;
                    last = swap;
                }

                // zacinam od 0
                last = 0;

                int length = company.Length;

                // zde se pocita nizsi vrstva sifrovani, ktera je zavisla
                // na nazvu spolecnosti
                // kodovani je 1250
                for (int cycle = 0; cycle < 20; cycle++)
                {
                    for (int i = 0; i < max; i++)
                    {
                        km[i] -= (byte)(Encoding.GetEncoding(1250).GetBytes(company)[last] + 10);

                        // The position in company carries over between bytes and across all 20
                        // passes.
                        if (++last >= length)
                            last = 0;
                    }
                }

                // kontrolni soucet
                byte crc = 0;
                // The checksum is the sum mod 256 of all bytes except the last.
                for (int i = 0; i < max - 1; i++)
                    crc += km[i];  // secitam je

                // porovnam s poslednim bajtem
                if (crc != (km[max - 1]))
                    throw new Exception();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < max - 1; i++)
                    sb.Append((char)km[i]);

                license = sb.ToString();
            }
            catch
            {
                throw new Exception("Aktivační klíč je chybný.");
            }
        }
    }
}
