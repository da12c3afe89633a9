/*
 * Checks the standard module's data operators by running small pipelines on the cluster and
 * comparing what they produce. Each test builds a StandardPipeline from datasets (specs of the
 * form "Column:Type:comma-separated values") and operators with flat configuration entries, wires
 * them with Pipe on output selectors, and captures chosen outputs under names. Rows gives a
 * captured output as CSV lines with the header first, and AllRows gives one such list per batch.
 * Most tests run a pipeline to the end with RunAsync; the schedule test starts one and cancels it.
 * Two tests skip the host: they call operators directly through OpcGrainContext proxies, or call
 * their static parsers under a German culture.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Fusion.Infrastructure.Grains;
using Pritador.Fusion.Infrastructure.Pipeline;
using Pritador.Tests.Host;

namespace Pritador.Tests.Standard;

/// <summary>
/// The data operators of the std module, each group in one pipeline run by the host,
/// asserting the rows it produced.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class DataOperatorTests(ClusterFixture cluster)
{
    [Fact]
    public async Task Shape_operators_convert_select_map_expr_literal_sort_slice()
    {
        // Traced through the chain: Ids 3,1,2 become 30,10,20 after expr; sorting gives 10,20,30;
        // the slice skips 10 and keeps 20 (Name b, Price 4, Twice 8) and 30 (Name c, Price 1.5,
        // Twice 3).
        var job = await new StandardPipeline()
            .Dataset("data", "Id:Int32:3,1,2", "Name:String:c,a,b", "Price:String:1.5,2.5,4")
            .Op("convert", "std/convert", "Columns:0:Name=Price", "Columns:0:TargetDataType=Double")
            .Op("select", "std/select", "Columns:0:Source=Id", "Columns:1:Source=Name", "Columns:1:Destination=Label", "Columns:2:Source=Price")
            .Op("map", "std/map", "IncludeUnspecifiedColumns=true", "Columns:0:SourceFieldName=Id", "Columns:0:DestinationFieldName=Id",
                "Columns:1:Mode=Expression", "Columns:1:Expression=input[\"Price\"][value] * 2", "Columns:1:DestinationFieldName=Twice")
            .Op("expr", "std/expr", "Mode=Map", "Mappings:0:Column=Id", "Mappings:0:Expression=value * 10")
            .Op("literal", "std/literal", "Columns:0:Name=Unit", "Columns:0:Value=EUR", "Columns:0:ArrowTypeId=String")
            .Op("sort", "std/sort", "Columns:0:Name=Id", "Columns:0:SortDirection=Ascending")
            .Op("slice", "std/slice", "SkipLength=1", "SelectLength=2")
            .Op("total", "std/expr", "Expression=input[\"Price\"][0] + input.length")
            .Pipe("data", "convert", 0).Pipe("convert", "select", 0).Pipe("select", "map", 0).Pipe("map", "expr", 0)
            .Pipe("expr", "literal", 0).Pipe("literal", "sort", 0).Pipe("sort", "slice", 0).Pipe("convert", "total", 0)
            .Capture("slice", "out", 0)
            .Capture("total", "total", 0)
            .RunAsync(cluster);

        // As asserted, the map output puts its specified columns, Id and Twice, first, followed by
        // the columns it carried along, and the literal's Unit column comes last.
        Assert.Equal(["Id,Twice,Label,Price,Unit", "20,8,b,4,EUR", "30,3,c,1.5,EUR"], job.Rows("out"));
        // The "total" branch reads convert's output directly: the first Price, 1.5, plus three
        // rows gives 4.5, in a column named Value.
        Assert.Equal(["Value", "4.5"], job.Rows("total"));
    }

    [Fact]
    public async Task Time_text_and_list_operators()
    {
        // The first column holds a summer and a winter local time, so parsing in Europe/Berlin has
        // to apply two different offsets.
        var job = await new StandardPipeline()
            .Op("data", "std/dataset", "Columns:0:Name=T", "Columns:0:ArrowTypeId=String", "Columns:0:Values:0=2024-07-01 12:00", "Columns:0:Values:1=2024-01-01 12:00",
                "Columns:1:Name=Line", "Columns:1:ArrowTypeId=String", "Columns:1:Values:0=a=1;b=2", "Columns:1:Values:1=c=3")
            .Op("parse", "std/datetime/parse", "Column=T", "Format=yyyy-MM-dd HH:mm", "TimeZoneId=Europe/Berlin")
            .Op("extract", "std/datetime/extract", "Column=T", "TimeZoneId=Europe/Berlin")
            .Op("text", "std/text/parse", "Column=Line", "Pattern=(?<K>[a-z])=(?<V>\\d)")
            .Op("toarray", "std/toarray", "Columns:0:SourceColumn=V", "Columns:0:DestinationColumn=Vs")
            .Op("tocolumn", "std/tocolumn", "Columns:0:SourceColumn=Vs", "Columns:0:DestinationColumn=V")
            .Op("stamp", "std/timestamp", "Column=At")
            .Dataset("utc", "T:String:2024-07-01T12:00:00Z")
            .Op("parseutc", "std/datetime/parse", "Column=T", "Format=auto", "TimeZoneId=Europe/Berlin")
            .Op("extractutc", "std/datetime/extract", "Column=T", "TimeZoneId=Europe/Berlin")
            .Pipe("data", "utc", 0).Pipe("utc", "parseutc", 0).Pipe("parseutc", "extractutc", 0).Capture("extractutc", "utcparts", 0)
            .Pipe("data", "parse", 0).Pipe("parse", "extract", 0).Pipe("data", "text", 0).Pipe("text", "toarray", 0)
            .Pipe("toarray", "tocolumn", 0).Pipe("tocolumn", "stamp", 0)
            .Capture("extract", "parts", 0)
            .Capture("text", "text", 0)
            .Capture("stamp", "list", 0)
            .RunAsync(cluster);

        // 12:00 in Berlin is 10:00 UTC at offset 2 and 11:00 UTC at offset 1; the local fields
        // keep 12:00 for both rows.
        Assert.Equal(["Year,Month,Day,Hour,Minute,Second,Millisecond,Offset,TimeZone,Timestamp",
            "2024,7,1,12,0,0,0,2,Europe/Berlin,2024-07-01T10:00:00.0000000+00:00",
            "2024,1,1,12,0,0,0,1,Europe/Berlin,2024-01-01T11:00:00.0000000+00:00"], job.Rows("parts"));
        // A UTC input read with Format=auto and then extracted in Berlin gives local hour 14 at
        // offset 2; index 1 skips the header.
        Assert.Equal("2024,7,1,14,0,0,0,2,Europe/Berlin,2024-07-01T12:00:00.0000000+00:00", job.Rows("utcparts")[1]);
        // Each regex match becomes one row with its named groups K and V; "a=1;b=2" gives two
        // rows, both carrying that line's T value, and the Line column does not appear in the
        // output.
        Assert.Equal(["T,K,V", "2024-07-01 12:00,a,1", "2024-07-01 12:00,b,2", "2024-01-01 12:00,c,3"], job.Rows("text"));
        var list = job.Rows("list");
        Assert.Equal("V,At", list[0]);
        // toarray and tocolumn round-trip V through the array column Vs and back, so the three
        // values come out unchanged.
        Assert.Equal(["1", "2", "3"], list[1..].Select(x => x.Split(',')[0]));
        // The timestamp operator stamps the current time, so At is only checked to fall within the
        // last five minutes.
        Assert.All(list[1..], x => Assert.InRange(DateTimeOffset.Parse(x.Split(',')[1]), DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task Split_combine_and_window_operators()
    {
        var pipeline = new StandardPipeline()
            .Dataset("data", "K:String:x,y,x,z", "V:Int32:1,2,3,4")
            .Dataset("right", "K:String:x,z", "Name:String:ex,zed")
            .Op("group", "std/groupby", "Columns:0=K")
            .Op("each", "std/foreach")
            .Op("window", "std/concat", "Mode=Count", "SpanCount=3")
            // (0, 524287) and (1, 0) have the same row hash.
            .Dataset("pairs", "A:Int32:0,1,0", "B:Int32:524287,0,524287")
            .Op("pairgroup", "std/groupby", "Columns:0=A", "Columns:1=B")
            .Op("distinct", "std/select", "Distinct=true", "Columns:0:Source=A", "Columns:1:Source=B");
        // The join refers to its inputs by operator id, which the pipeline's indexer returns, so
        // the pipeline is built in two statements to make those ids available.
        pipeline.Op("join", "std/join", "JoinType=Inner", $"LeftOperatorId={pipeline["data"]}", $"RightOperatorId={pipeline["right"]}",
                "Condition:Relation=EqualTo", "Condition:LeftColumnName=K", "Condition:RightColumnName=K")
            .Pipe("data", "group", 0).Pipe("data", "each", 0).Pipe("each", "window", 0)
            .Pipe("data", "join", 0).Pipe("data", "right", 0).Pipe("right", "join", 0)
            .Capture("group", "group", 0)
            .Capture("window", "window", 0)
            .Capture("join", "join", 0)
            .Pipe("data", "pairs", 0).Pipe("pairs", "pairgroup", 0).Pipe("pairs", "distinct", 0)
            .Capture("pairgroup", "pairgroup", 0)
            .Capture("distinct", "distinct", 0);
        var job = await pipeline.RunAsync(cluster);

        // One batch per key, in the order the keys first appear, each holding its rows in input
        // order.
        Assert.Equal([["K,V", "x,1", "x,3"], ["K,V", "y,2"], ["K,V", "z,4"]], job.AllRows("group"));
        // Four single-row batches: one window of three, the fourth row waits for the next window.
        Assert.Equal([["K,V", "x,1", "y,2", "x,3"]], job.AllRows("window"));
        // Only x matches once each on the left (rows 1 and 3) and z once, so the inner join yields
        // three rows plus the header; the first data row starts with K=x, V=1.
        Assert.Equal("x,1", job.Rows("join")[1][..3]);
        Assert.Equal(4, job.Rows("join").Length);
        // Despite the equal hash, grouping keeps the two keys apart: both (0, 524287) rows in one
        // batch, (1, 0) in another.
        Assert.Equal([["A,B", "0,524287", "0,524287"], ["A,B", "1,0"]], job.AllRows("pairgroup"));
        // Distinct drops the repeated (0, 524287) row and keeps first-seen order.
        Assert.Equal(["A,B", "0,524287", "1,0"], job.Rows("distinct"));
    }

    [Fact]
    public async Task Aggregate_and_analytics_operators()
    {
        var job = await new StandardPipeline()
            .Dataset("data", "V:Double:10,11,12,20,21")
            .Dataset("steps", "V:Int32:3,1,2,2,5")
            .Op("avg", "std/avg", "Columns:0=V")
            .Op("sum", "std/sum", "Columns:0=V")
            .Op("hysteresis", "std/hysteresis", "ValueColumn=V", "HysteresisColumn=Slope", "RateChangeThreshold=1")
            .Op("each", "std/foreach")
            .Op("trigger", "std/trigger", "ColumnName=V", "TriggerMode=Rising")
            .Op("rows", "std/foreach")
            .Op("rowhysteresis", "std/hysteresis", "ValueColumn=V", "HysteresisColumn=Slope", "RateChangeThreshold=1")
            .Pipe("data", "avg", 0).Pipe("data", "sum", 0).Pipe("data", "hysteresis", 0).Pipe("data", "steps", 0)
            .Pipe("steps", "each", 0).Pipe("each", "trigger", 0).Pipe("data", "rows", 0).Pipe("rows", "rowhysteresis", 0)
            .Capture("avg", "avg", 0)
            .Capture("sum", "sum", 0)
            .Capture("hysteresis", "hysteresis", 0)
            .Capture("rowhysteresis", "rowhysteresis", 0)
            .Capture("trigger", "triggered", 1)
            .RunAsync(cluster);

        // 10 + 11 + 12 + 20 + 21 = 74, and 74 / 5 = 14.8.
        Assert.Equal(["V", "14.8"], job.Rows("avg"));
        Assert.Equal(["V", "74"], job.Rows("sum"));
        // The baseline row, then each change of slope by more than 1 with the row before it.
        Assert.Equal(["V,Slope", "10,0", "12,1", "20,8", "21,1"], job.Rows("hysteresis"));
        // One row a batch: 11 and 12 emit nothing, and 20's predecessor is 12, the row just before it.
        Assert.Equal([["V,Slope", "10,0"], ["V,Slope", "12,1", "20,8"], ["V,Slope", "21,1"]], job.AllRows("rowhysteresis"));
        // The first value (no earlier one), then each rise: 1 to 2 and 2 to 5.
        Assert.Equal(["3", "2", "5"], job.AllRows("triggered").Select(x => x[1]));
    }

    [Fact]
    public async Task Filter_and_control_flow_operators()
    {
        cluster.SignIn();
        // A separate pipeline is started first so that it exists as a target for
        // std/pipeline/start; its DateLastExecuted is checked at the end.
        var started = new StandardPipeline().Dataset("data", "V:Int32:1");
        await started.StartAsync(cluster);

        var job = await new StandardPipeline()
            .Dataset("data", "V:Int32:1,5,10")
            .Op("filter", "std/filter", "ConditionGroups:0:Conditions:0:Column=V", "ConditionGroups:0:Conditions:0:Operator=GreaterThanOrEqualTo",
                "ConditionGroups:0:Conditions:0:Value=5")
            .Op("condition", "std/condition", "Sets:0:Column=V", "Sets:0:Operator=GreaterThan", "Sets:0:Value=0")
            .Op("switch", "std/switch", "Cases:0:Column=V", "Cases:0:Operator=GreaterThan", "Cases:0:Value=5",
                "Cases:1:Column=V", "Cases:1:Operator=LessThan", "Cases:1:Value=20")
            .Op("forward", "std/forward")
            .Op("start", "std/pipeline/start", $"PipelineId={started.Id}")
            .Pipe("data", "filter", 0).Pipe("data", "condition", 0).Pipe("data", "switch", 0).Pipe("data", "forward", 0)
            .Pipe("forward", "start")
            .Capture("filter", "filter", 0)
            .Mark("condition", "pass", 0)
            .Mark("switch", "case1", 1)
            .Capture("start", "forwarded")
            .RunAsync(cluster);

        // Only the values greater than or equal to 5 pass the filter: 5 and 10.
        Assert.Equal(["V", "5", "10"], job.Rows("filter"));
        // The start operator passes its incoming batch on, so all three rows from forward reach
        // "forwarded".
        Assert.Equal(["V", "1", "5", "10"], job.Rows("forwarded"));
        Assert.Empty(job.Rows("pass"));
        Assert.Empty(job.Rows("case1"));
        var pipeline = await cluster.Grains.GetGrain<IPipelineGrain>(started.Id).GetAsync();
        Assert.NotNull(pipeline.Value.DateLastExecuted);
    }

    [Fact]
    public async Task Schedule_and_timer_repeat_their_batch()
    {
        // Started rather than run, because the schedule keeps firing; the test cancels the job
        // itself.
        var job = await new StandardPipeline()
            .Dataset("data", "V:Int32:7")
            .Op("timer", "std/timer", "IntervalMilliseconds=50", "Count=3")
            .Op("count", "std/expr", "Expression=input.length")
            .Op("schedule", "std/schedule", "Mode=CronExpression", "CronExpression=* * * * * ?")
            .Pipe("data", "timer", 0).Pipe("timer", "count").Pipe("data", "schedule", 0)
            .Capture("count", "tick", 0)
            .Capture("schedule", "fired")
            .StartAsync(cluster);

        Assert.Equal(["V", "7"], (await job.WaitForRowsAsync("fired"))[0]);
        // WaitForRowsAsync waits until three tick batches have been captured.
        Assert.Equal(3, (await job.WaitForRowsAsync("tick", 3)).Length);
        await job.CancelAsync();
        Assert.Equal(PipelineJobStatus.Cancelled, job.Status);
    }

    [Fact]
    public async Task Encode_decode_and_format_operators()
    {
        // 258 does not fit in one byte, so the two-byte big-endian ("Msb") encoding of A, and its
        // decoding, is actually exercised; B is written with a one-byte length prefix.
        var job = await new StandardPipeline()
            .Dataset("data", "A:Int16:258,-1", "B:Double:1.5,2")
            .Op("encode", "std/encode", "ColumnOptions:0:Name=A", "ColumnOptions:0:DataType=Int16", "ColumnOptions:0:Encoding:Length=2",
                "ColumnOptions:0:Encoding:ByteOrder=Msb", "ColumnOptions:1:Name=B", "ColumnOptions:1:DataType=Double", "ColumnOptions:1:Encoding:LengthEncoding=PrefixInt8")
            .Op("decode", "std/decode", "ColumnOptions:0:Name=A", "ColumnOptions:0:DataType=Int16", "ColumnOptions:0:Encoding:Length=2",
                "ColumnOptions:0:Encoding:ByteOrder=Msb", "ColumnOptions:1:Name=B", "ColumnOptions:1:DataType=Double", "ColumnOptions:1:Encoding:LengthEncoding=PrefixInt8")
            .Op("csv", "std/csv/encode", "IncludeHeaders=true")
            .Op("csvread", "std/csv/read", "DataColumn=Data", "HasHeaders=true", "Columns:0:Title=A", "Columns:0:DataType=Int32", "Columns:1:Title=B", "Columns:1:DataType=Double")
            .Op("json", "std/json", "OutputColumn=J")
            .Op("jsonparse", "std/json/parse", "SourceColumn=J", "Columns:0:Name=Half", "Columns:0:Query=B / 2", "Columns:0:DataType=number")
            .Op("excel", "std/excel/write", "WorksheetName=S1")
            .Op("rename", "std/select", "Columns:0:Source=Content", "Columns:0:Destination=FileData")
            .Op("excelread", "std/excel/read", "Worksheet=S1", "Columns:0:Title=B", "Columns:0:Range=B2:B3", "Columns:0:DataType=Double",
                "Columns:1:Title=Head", "Columns:1:Range=A1:A1", "Columns:1:DataType=String", "Columns:1:Nullable=true")
            .Pipe("data", "encode", 0).Pipe("encode", "decode", 0).Pipe("decode", "csv", 0).Pipe("csv", "csvread", 0)
            .Pipe("data", "json", 0).Pipe("json", "jsonparse", 0).Pipe("data", "excel", 0).Pipe("excel", "rename", 0).Pipe("rename", "excelread", 0)
            .Capture("csvread", "decoded", 0)
            .Capture("json", "json", 0)
            .Capture("jsonparse", "parsed", 0)
            .Capture("excelread", "excel", 0)
            .RunAsync(cluster);

        // A round trip of encode, decode, CSV encode and CSV read gives back the original values.
        Assert.Equal(["A,B", "258,1.5", "-1,2"], job.Rows("decoded"));
        // Rows renders each field as CSV, so every JSON object is quoted and its inner quotes are
        // doubled.
        Assert.Equal(["J", "\"{\"\"A\"\":258,\"\"B\"\":1.5}\"", "\"{\"\"A\"\":-1,\"\"B\"\":2}\""], job.Rows("json"));
        // The query B / 2 on the first object's B of 1.5 gives 0.75.
        Assert.Equal(["Half", "0.75"], job.Rows("parsed"));
        // B2:B3 skips the header row the writer put in row 1; A1:A1 yields a single header cell
        // "A", and the nullable Head column is empty on the second row.
        Assert.Equal(["B,Head", "1.5,A", "2,"], job.Rows("excel"));
    }

    [Fact]
    public async Task Source_memory_and_output_operators()
    {
        cluster.SignIn();
        // Taken before the run, so the alert index read afterwards includes the alert this run
        // raises.
        var since = DateTime.UtcNow.AddSeconds(-1);
        var job = await new StandardPipeline()
            .Dataset("data", "V:Int32:7")
            .Op("random", "std/random", "Min=5", "Max=6", "Count=3", "ColumnName=R")
            .Op("simulate", "std/simulate", "PeriodMilliseconds=4", "Columns:0:Name=L", "Columns:0:GeneratorMode=Linear", "Columns:0:Slope=2")
            .Op("health", "std/system/health")
            .Op("write", "std/memory/write", "Key=k", "Value={{ input[\"V\"][0] }}")
            .Op("read", "std/memory/read", "Key=k", "TypeId=Int32")
            .Op("snapshot", "std/memory/snapshot")
            .Op("alert", "std/alert", "Severity=Warning", "Title=Level {{ input[\"V\"][0] }}", "Message=Value is {{ input[\"V\"][0] }}")
            .Pipe("data", "random", 0).Pipe("data", "simulate", 0).Pipe("data", "health", 0).Pipe("data", "write", 0)
            .Pipe("write", "read", 0).Pipe("read", "snapshot", 0).Pipe("data", "alert", 0)
            .Capture("random", "random")
            .Capture("simulate", "simulate", 0)
            .Capture("health", "health", 0)
            .Capture("read", "read", 0)
            .Capture("snapshot", "snapshot", 0)
            .RunAsync(cluster);

        var random = job.Rows("random");
        // Count=3 gives three rows plus the header.
        Assert.Equal(4, random.Length);
        Assert.All(random[1..], x => Assert.InRange(double.Parse(x, System.Globalization.CultureInfo.InvariantCulture), 5, 6));
        // A linear generator with slope 2 gives 0, 2, 4, 6.
        Assert.Equal(["L", "0", "2", "4", "6"], job.Rows("simulate"));
        Assert.Equal("Name,Cpu,MemoryTotal,MemoryAvailable", job.Rows("health")[0]);
        Assert.True(job.Rows("health").Length > 1);
        // The write renders its template to "7" from the dataset's V; the read returns it under
        // key k with TypeId Int32.
        Assert.Equal(["Key,Value", "k,7"], job.Rows("read"));
        Assert.Equal(["Key,Value", "k,7"], job.Rows("snapshot"));
        var alerts = (await cluster.Grains.GetGrain<IAlertManagerGrain>(Guid.Empty).GetIndexAsync(since)).Value.Alerts;
        // The title and message templates are rendered from the row's V, giving "Level 7" and
        // "Value is 7".
        Assert.Contains(alerts, x => x.Title == "Level 7" && x.Message == "Value is 7" && x.Severity == AlertSeverity.Warning);
    }

    [Fact]
    public async Task Errors_go_to_the_error_outputs()
    {
        // Each branch carries a different fault: an unfinished expression, a non-number "x" read
        // as Int32, and a column named Missing that the dataset does not have.
        var job = await new StandardPipeline()
            .Dataset("data", "Text:String:1,x", "V:Int32:1,2")
            .Op("expr", "std/expr", "Expression=input[\"V\"][0] +")
            .Op("csv", "std/csv/encode", "IncludeHeaders=false")
            .Op("csvread", "std/csv/read", "DataColumn=Data", "Columns:0:Title=Text", "Columns:0:DataType=Int32", "Columns:1:Title=V", "Columns:1:DataType=Int32")
            .Op("filter", "std/filter", "ConditionGroups:0:Conditions:0:Column=Missing", "ConditionGroups:0:Conditions:0:Value=1")
            .Op("select", "std/select", "Columns:0:Source=Missing")
            .Pipe("data", "expr", 0).Pipe("data", "csv", 0).Pipe("csv", "csvread", 0).Pipe("data", "filter", 0).Pipe("data", "select", 0)
            .Capture("expr", "expression", 1)
            .Capture("csvread", "format", 2)
            .Mark("filter", "filter", 1)
            .Mark("select", "select", 1)
            .RunAsync(cluster);

        // A bad expression passes the incoming batch on to the error output.
        Assert.Equal(["Text,V", "1,1", "x,2"], job.Rows("expression"));
        // Alerted matches on the text of an Error alert raised by the job.
        Assert.True(job.Alerted(PipelineAlertSeverity.Error, "invalid / incomplete syntax"));
        // "x" is not an Int32: the CSV batch goes to DataFormatError.
        Assert.Equal("Data", job.Rows("format")[0]);
        // The CSV read's output 2 receives the batch it could not parse, so its header is the CSV
        // operator's Data column.
        Assert.True(job.Alerted(PipelineAlertSeverity.Error, "Invalid or unexpected data format"));
        // A missing column: the filter and the select report it and route to their error outputs.
        Assert.Empty(job.Rows("filter"));
        Assert.Empty(job.Rows("select"));
        Assert.True(job.Alerted(PipelineAlertSeverity.Error, "Column(s) [Missing] missing"));
        Assert.True(job.Alerted(PipelineAlertSeverity.Error, "Columns <Missing> in configuration not found"));
    }

    [Fact]
    public async Task Decode_of_no_rows_and_a_cancelled_csv_read_emit_no_success()
    {
        // A Data column with no rows, which leaves the decoder nothing to read.
        var empty = new Apache.Arrow.RecordBatch.Builder().Append("Data", false, new Apache.Arrow.BinaryArray.Builder().Build()).Build();
        // The proxy answers Configuration from the dictionary and records each EmitAsync call in
        // Emitted.
        var decode = Opc.OpcGrainContext.Create<IPipelineOperatorContext>(null!, null!, new Dictionary<string, string> { ["ColumnOptions:0:Name"] = "V" });
        await new Fusion.Pipeline.Standard.BinaryDecodeOperator().ExecuteAsync(decode, empty, default);

        var csv = System.Text.Encoding.UTF8.GetBytes("1,2\n3,4");
        var file = new Apache.Arrow.RecordBatch.Builder().Append("FileData", false, new Apache.Arrow.BinaryArray.Builder().Append(csv.AsSpan()).Build()).Build();
        var read = Opc.OpcGrainContext.Create<IPipelineOperatorContext>(null!, null!, new Dictionary<string, string>
        {
            ["Columns:0:Title"] = "A", ["Columns:0:DataType"] = "Int32", ["Columns:1:Title"] = "B", ["Columns:1:DataType"] = "Int32"
        });
        // The token is already cancelled before the read starts.
        await new Fusion.Pipeline.Standard.FromCsvOperator().ExecuteAsync(read, file, new CancellationToken(true));

        // Casting through object reaches the proxy's OpcGrainContext side and its Emitted list.
        var decoded = Assert.Single(((Opc.OpcGrainContext)(object)decode).Emitted);
        // The only thing emitted for the empty input goes to the Error selector, carrying an
        // ErrorMessage column.
        Assert.Equal((int)Fusion.Pipeline.Standard.BinaryDecodeOperator.Selector.Error, decoded.Selector);
        Assert.Contains("Insufficient data", ((Apache.Arrow.StringArray)decoded.Batch!.Column("ErrorMessage")).GetString(0));
        // The cancelled read emits nothing at all, neither a success nor an error.
        Assert.Empty(((Opc.OpcGrainContext)(object)read).Emitted);
    }

    [Fact]
    public async Task Csv_and_json_numbers_parse_alike_under_any_host_culture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE uses the comma as its decimal separator, so "1.5" would be misread if parsing
        // followed the current culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            // The separator is "," here, so "1.5,2.25" splits into two fields; the error callback
            // throws, so any parse error fails the test.
            var csv = await Fusion.Pipeline.Standard.FromCsvOperator.ParseAsync(new Fusion.Pipeline.Standard.FromCsvOperator.Options
            {
                SeparatorCharacter = ",",
                Columns = [new() { Title = "D", DataType = Apache.Arrow.Types.ArrowTypeId.Double }, new() { Title = "F", DataType = Apache.Arrow.Types.ArrowTypeId.Float }]
            }, new StringReader("1.5,2.25"), (_, message) => throw new Xunit.Sdk.XunitException(message), default);
            var json = Fusion.Pipeline.Standard.JsonParseOperator.Parse("{\"v\": 1.5}", [new() { Name = "V", Query = "v", DataType = "number" }]);

            Assert.Equal((1.5, 2.25f), (((Apache.Arrow.DoubleArray)csv.Column("D")).GetValue(0), ((Apache.Arrow.FloatArray)csv.Column("F")).GetValue(0)));
            Assert.Equal(1.5, ((Apache.Arrow.DoubleArray)json.Column("V")).GetValue(0));
        }
        finally
        {
            // Restores the culture so later code in this flow does not run under de-DE.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }
}
