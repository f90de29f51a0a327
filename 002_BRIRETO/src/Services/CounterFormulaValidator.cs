/*
 * Fetches a model's counter formula from the server through IApiService, parses its JSON and runs
 * it through the core CounterCalculator with fixed sample counters, gathering every step into a
 * ValidationResult. Every failure ends as a result with Success false and a message, so callers
 * read results instead of catching exceptions. Failures include a null or unsuccessful lookup, an
 * empty formula, a parse error or any exception. ValidateMultipleModelsAsync repeats this for each
 * model in sequence. ValidationResult.ToString renders one line on failure or a multi-line summary
 * on success.
 */
using OjX.Core.Models;
using OjX.Core.Services.Calculators;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace BRIRETO.Services
{
    /// <summary>
    /// 자가진단용: CounterFormula 계산 검증 도구
    /// 서버에서 받은 CounterFormula JSON을 파싱하고 샘플 계산을 수행하여
    /// 서버의 계산 방식이 BRIRETO와 일치하는지 확인
    /// </summary>
    public class CounterFormulaValidator
    {
        private readonly IApiService _apiService;

        public CounterFormulaValidator(IApiService apiService)
        {
            _apiService = apiService;
        }

        /// <summary>
        /// 특정 모델의 CounterFormula를 가져와서 계산 검증
        /// </summary>
        public async Task<ValidationResult> ValidateCounterFormulaAsync(string manufacturer, string model)
        {
            // Manufacturer, model and local test time are set before any call, so even a result
            // that fails early identifies what was tested.
            var result = new ValidationResult
            {
                Manufacturer = manufacturer,
                Model = model,
                TestedAt = System.DateTime.Now
            };

            // The outer catch turns anything unexpected into a failed result whose message carries
            // the stack trace, including exceptions from the lookup or the calculator.
            try
            {
                // 1. 서버에서 OID 정보 가져오기
                var oidInfo = await _apiService.LookupOidsAsync(manufacturer, model);
                // Checks run in this order: no response at all, then a response flagged
                // unsuccessful (its Message is passed on), then a null or empty formula string.
                if (oidInfo == null)
                {
                    result.Success = false;
                    result.ErrorMessage = "서버 응답이 null입니다.";
                    return result;
                }

                if (!oidInfo.Success)
                {
                    result.Success = false;
                    result.ErrorMessage = $"서버 조회 실패: {oidInfo.Message}";
                    return result;
                }

                if (string.IsNullOrEmpty(oidInfo.CounterFormula))
                {
                    result.Success = false;
                    result.ErrorMessage = "CounterFormula가 비어있습니다.";
                    return result;
                }

                // 2. CounterFormula JSON 파싱
                var formulaJson = oidInfo.CounterFormula;
                // The raw JSON is kept on the result before parsing, so a parse failure still
                // shows what the server sent.
                result.FormulaJson = formulaJson;

                CounterFormula formula;
                try
                {
                    // Property names match case-insensitively, so camelCase and PascalCase JSON
                    // both bind; a JSON literal null yields null rather than throwing, hence the
                    // null check below.
                    formula = JsonSerializer.Deserialize<CounterFormula>(formulaJson, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    if (formula == null)
                    {
                        result.Success = false;
                        result.ErrorMessage = "JSON 파싱 결과가 null입니다.";
                        return result;
                    }

                    result.Formula = formula;
                }
                catch (System.Exception ex)
                {
                    result.Success = false;
                    result.ErrorMessage = $"JSON 파싱 오류: {ex.Message}";
                    return result;
                }

                // 3. CounterFormula 구조 출력
                foreach (var item in formula.BlackItems)
                {
                    // Each item becomes one descriptive line, e.g. DisplayName Mono, OidFunctionId
                    // 3 and Weight 1 give "Mono (ID:3, W:1)".
                    result.BlackItems.Add($"{item.DisplayName} (ID:{item.OidFunctionId}, W:{item.Weight})");
                }

                foreach (var item in formula.ColorItems)
                {
                    result.ColorItems.Add($"{item.DisplayName} (ID:{item.OidFunctionId}, W:{item.Weight})");
                }

                // 4. 샘플 계산 수행
                if (formula.BlackItems.Count == 0 && formula.ColorItems.Count == 0)
                {
                    // A formula with no items in either list counts as failed because there is
                    // nothing to calculate.
                    result.Success = false;
                    result.ErrorMessage = "BlackItems와 ColorItems가 모두 비어있습니다.";
                    return result;
                }

                // 샘플 카운터 값 생성 (OID ID별 고정 값)
                var sampleCounters = new Dictionary<int, long>();

                // BlackItems에 대한 카운터 값
                foreach (var item in formula.BlackItems)
                {
                    // Keys are counter IDs, so a repeated ID within one list just rewrites the
                    // same value.
                    sampleCounters[item.OidFunctionId] = 100; // 임시 값: 100
                }

                // ColorItems에 대한 카운터 값
                foreach (var item in formula.ColorItems)
                {
                    // Color values are written after black ones, so an OidFunctionId present in
                    // both lists ends with 50, not 100.
                    sampleCounters[item.OidFunctionId] = 50;  // 임시 값: 50
                }

                // Core library의 CounterCalculator 사용
                var sampleBlackCount = CounterCalculator.CalculateBlack(formula, sampleCounters);
                var sampleColorCount = CounterCalculator.CalculateColor(formula, sampleCounters);
                // The total is the plain sum of the two calculated results, not a separate
                // calculator call.
                var sampleTotalCount = sampleBlackCount + sampleColorCount;

                result.SampleBlackCount = sampleBlackCount;
                result.SampleColorCount = sampleColorCount;
                result.SampleTotalCount = sampleTotalCount;

                // Core library의 CounterCalculator 사용
                var displayString = CounterCalculator.FormulaToDisplayString(oidInfo.CounterFormula);
                // The display string is built from the raw JSON string, not from the parsed object
                // above.
                result.FormulaDisplayString = displayString;

                result.Success = true;
                return result;
            }
            catch (System.Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = $"예외 발생: {ex.Message}\n{ex.StackTrace}";
                return result;
            }
        }

        /// <summary>
        /// 여러 모델에 대해 검증
        /// </summary>
        public async Task<List<ValidationResult>> ValidateMultipleModelsAsync(List<(string manufacturer, string model)> models)
        {
            var results = new List<ValidationResult>();

            // Models are validated one at a time in input order, so results line up index by index
            // with the input; a failed model does not stop the loop.
            foreach (var (manufacturer, model) in models)
            {
                var result = await ValidateCounterFormulaAsync(manufacturer, model);
                // The 500 ms pause after each model applies to the last one too, so four models
                // spend at least two seconds just waiting.
                results.Add(result);

                // 서버 부하 감소를 위해 0.5초 대기
                await Task.Delay(500);
            }

            return results;
        }
    }

    /// <summary>
    /// 검증 결과
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// When Success is false, ErrorMessage holds the reason and the other fields are filled
        /// only as far as validation got.
        /// </summary>
        public bool Success { get; set; }
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public System.DateTime TestedAt { get; set; }

        public string? ErrorMessage { get; set; }
        public string? FormulaJson { get; set; }
        public CounterFormula? Formula { get; set; }
        public List<string> BlackItems { get; set; } = new();
        public List<string> ColorItems { get; set; } = new();

        // 샘플 계산 값
        public long SampleBlackCount { get; set; }
        public long SampleColorCount { get; set; }
        public long SampleTotalCount { get; set; }
        public string? FormulaDisplayString { get; set; }

        public override string ToString()
        {
            // A failed result renders as a single line with the error; a successful one renders as
            // five lines with item counts, the display string and the three sample counts.
            if (!Success)
            {
                return $"❌ {Manufacturer} {Model}: {ErrorMessage}";
            }

            return $"✅ {Manufacturer} {Model}\n" +
                   $"   BlackItems: {BlackItems.Count}개\n" +
                   $"   ColorItems: {ColorItems.Count}개\n" +
                   $"   표시: {FormulaDisplayString}\n" +
                   $"   샘플 계산: 흑백={SampleBlackCount}, 컬러={SampleColorCount}, 합계={SampleTotalCount}";
        }
    }
}
