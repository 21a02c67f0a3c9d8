/*
 * Reads a delimited text file into a rectangular string matrix through CsvHelper, with no header
 * row and lenient handling of malformed or short records. Each record is first collected field by
 * field into a list of arrays, then copied into a 2D array as wide as the longest record. Any
 * exception, such as a missing file, makes the method return null instead of a matrix.
 */
using CsvHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CsvHelper.Configuration;
using System.IO;

public class CSVWrapper
{
    public string[,] ReadCSV(string filename, string separator = ";")
    {
        try
        {
            var rows = new List<string[]>();

            var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
            {
                Delimiter = separator,
                HasHeaderRecord = false,        // ignora header
                BadDataFound = null,            // ignora campi malformati
                MissingFieldFound = null        // evita errori su righe corte
            };

            using (var reader = new StreamReader(filename, new UTF8Encoding(false), true)) // detectEncodingFromByteOrderMarks = true
            using (var csv = new CsvReader(reader, config))
            {
                while (csv.Read())
                {
                    var rowBuilder = new List<string>();
                    int col = 0;
                    while (true)
                    {
                        // Fields are read by increasing index until TryGetField reports none or
                        // gives null, which ends the record.
                        if (!csv.TryGetField<string>(col, out var field) || field == null)
                            break;

                        rowBuilder.Add(field);
                        col++;
                    }

                    rows.Add(rowBuilder.ToArray());
                }
            }

            // Trova il numero massimo di colonne
            int maxCols = 0;
            // Example: records of 3, 5 and 2 fields give maxCols 5, so the matrix is 3 by 5 and
            // rows 0 and 2 keep null past their last field; an empty file gives a 0 by 0 array.
            foreach (var row in rows)
            {
                if (row.Length > maxCols) maxCols = row.Length;
            }

            // Crea la matrice rettangolare
            var result = new string[rows.Count, maxCols];
            for (int i = 0; i < rows.Count; i++)
            {
                for (int j = 0; j < rows[i].Length; j++)
                {
                    result[i, j] = rows[i][j];
                }
            }

            return result;
        }
        catch
        {
            // Callers must tell null (failure) apart from an empty 0 by 0 matrix (empty file).
            return null;
        }
    }
}
