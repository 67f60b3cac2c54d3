// Stand-in for the business layer's lots import transactions, which are not in this repository.
// Each request's lots import lives in memory for the life of the process; FileId is the uploaded
// workbook's path, read with MiniExcel.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.BusinessTransactions;
using MiniExcelLibs;

namespace NextWay.BLTemplate.Entities.TenderingSupport.BusinessTransactions
{
    public class RequestLotsImport
    {
        public static readonly ConcurrentDictionary<string, RequestLotsImport> ByRequest = new ConcurrentDictionary<string, RequestLotsImport>();

        public string FileId { get; set; }
        public List<string> SheetNames { get; set; }
        public Dictionary<short, List<dynamic>> Lots { get; } = new Dictionary<short, List<dynamic>>();
        public bool Failed { get; set; }
    }

    public class LotsImportBusinessTransactionOutput
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Runs an operation on the context; Run returns null on success, else the error message.
    /// </summary>
    public abstract class LotsImportBusinessTransaction<TInput, TOutput> : IDisposable where TOutput : LotsImportBusinessTransactionOutput, new()
    {
        private readonly BusinessTransaction _context;

        protected LotsImportBusinessTransaction(BusinessTransaction context)
        {
            _context = context;
        }

        public TInput Input { get; set; }
        public TOutput Output { get; private set; }

        public void Execute()
        {
            string errorMessage = Run();
            Output = new TOutput() { Success = errorMessage == null, ErrorMessage = errorMessage };
        }

        protected abstract string Run();

        protected void Log(string line)
        {
            Console.WriteLine(line + ", user " + _context.SessionInfo.ResponsibleUser);
        }

        protected static string NoImport(string requestUniqueIdentifier)
        {
            return "No lots import was set up for request " + requestUniqueIdentifier;
        }

        public void Dispose()
        {
        }
    }

    public class SetupRequestLotsImportBusinessTransactionInput
    {
        public bool CumulativeImport { get; set; }
        public string RequestUniqueIdentifier { get; set; }
        public string FileId { get; set; }
    }

    public class SetupRequestLotsImportBusinessTransactionOuput : LotsImportBusinessTransactionOutput
    {
    }

    public class SetupRequestLotsImportBusinessTransaction : LotsImportBusinessTransaction<SetupRequestLotsImportBusinessTransactionInput, SetupRequestLotsImportBusinessTransactionOuput>
    {
        public SetupRequestLotsImportBusinessTransaction(BusinessTransaction context) : base(context)
        {
        }

        protected override string Run()
        {
            if (!File.Exists(Input.FileId))
            {
                return "File not found: " + Input.FileId;
            }
            List<string> sheetNames = MiniExcel.GetSheetNames(Input.FileId);

            RequestLotsImport import = RequestLotsImport.ByRequest.GetOrAdd(Input.RequestUniqueIdentifier, _ => new RequestLotsImport());
            if (!Input.CumulativeImport)
            {
                import.Lots.Clear();
            }
            import.FileId = Input.FileId;
            import.SheetNames = sheetNames;
            import.Failed = false;
            Log("Set up lots import of request " + Input.RequestUniqueIdentifier + " from " + Input.FileId + ", " + sheetNames.Count + " sheets");
            return null;
        }
    }

    public class ImportRequestLotsFromFileBusinessTransactionInput
    {
        public string FileId { get; set; }
        public string RequestUniqueIdentifier { get; set; }
        public short LotIndex { get; set; }
    }

    public class ImportRequestLotsFromFileBusinessTransactionOuput : LotsImportBusinessTransactionOutput
    {
    }

    public class ImportRequestLotsFromFileBusinessTransaction : LotsImportBusinessTransaction<ImportRequestLotsFromFileBusinessTransactionInput, ImportRequestLotsFromFileBusinessTransactionOuput>
    {
        public ImportRequestLotsFromFileBusinessTransaction(BusinessTransaction context) : base(context)
        {
        }

        protected override string Run()
        {
            if (!RequestLotsImport.ByRequest.TryGetValue(Input.RequestUniqueIdentifier, out RequestLotsImport import))
            {
                return NoImport(Input.RequestUniqueIdentifier);
            }
            if (import.Failed)
            {
                return "The lots import of request " + Input.RequestUniqueIdentifier + " is marked failed";
            }
            if (Input.LotIndex >= import.SheetNames.Count)
            {
                return "Lot index " + Input.LotIndex + " is past the last of the file's " + import.SheetNames.Count + " sheets";
            }

            string sheetName = import.SheetNames[Input.LotIndex];
            List<dynamic> rows = MiniExcel.Query(import.FileId, sheetName: sheetName).ToList();
            import.Lots[Input.LotIndex] = rows;
            Log("Imported lot " + Input.LotIndex + " of request " + Input.RequestUniqueIdentifier + " from sheet " + sheetName + ", " + rows.Count + " rows");
            return null;
        }
    }

    public class MarkRequestLotsImportFailedBusinessTransactionInput
    {
        public string RequestUniqueIdentifier { get; set; }
    }

    public class MarkRequestLotsImportFailedBusinessTransactionOuput : LotsImportBusinessTransactionOutput
    {
    }

    public class MarkRequestLotsImportFailedBusinessTransaction : LotsImportBusinessTransaction<MarkRequestLotsImportFailedBusinessTransactionInput, MarkRequestLotsImportFailedBusinessTransactionOuput>
    {
        public MarkRequestLotsImportFailedBusinessTransaction(BusinessTransaction context) : base(context)
        {
        }

        protected override string Run()
        {
            if (!RequestLotsImport.ByRequest.TryGetValue(Input.RequestUniqueIdentifier, out RequestLotsImport import))
            {
                return NoImport(Input.RequestUniqueIdentifier);
            }
            import.Failed = true;
            Log("Marked lots import of request " + Input.RequestUniqueIdentifier + " failed");
            return null;
        }
    }
}
