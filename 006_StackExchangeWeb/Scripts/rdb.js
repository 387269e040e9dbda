/* The pages of a set (Views/Shared/*.cshtml): they call the set's REST service, Services/{Set}Service.svc/{Operation}
   (POST, JSON, arguments wrapped by name), with the page's call context, and show what it returns.
   window.rdbPage (written by _Layout.cshtml) holds: set, root, service, cntx, filter, keys (the arguments of
   LoadEntityByKey, with the key values of the request) and fields (the scalar data members of the set's entity). */
var rdb = (function () {
    "use strict";
    var page = window.rdbPage;
    var set = null; // the set's information (GetSetInfo), passed back to the other operations

    function $(id) { return document.getElementById(id); }

    function el(tag, text, cls) {
        var e = document.createElement(tag);
        if (text !== undefined && text !== null) { e.appendChild(document.createTextNode(text)); }
        if (cls) { e.className = cls; }
        return e;
    }

    function button(text, onclick) {
        var b = el("button", text);
        b.type = "button";
        b.onclick = onclick;
        return b;
    }

    function show(id, text) {
        var e = $(id);
        e.textContent = text || "";
        e.style.display = text ? "" : "none";
    }

    function error(text) { show("error", text); }
    function message(text) { show("message", text); }

    function clear(e) {
        while (e.firstChild) { e.removeChild(e.firstChild); }
        return e;
    }

    // WCF's JSON serializer reads a date only when it is written "\/Date(ms)\/"
    function toJson(o) {
        return JSON.stringify(o).replace(/"\/Date\((-?\d+(?:[+-]\d{4})?)\)\/"/g, '"\\/Date($1)\\/"');
    }

    function errorText(xhr) {
        var t = xhr.responseText || "", v, d;
        try {
            v = JSON.parse(t);
            t = typeof v === "string" ? v : (v && v.Message) || t;
        } catch (e) {
            if (/^\s*</.test(t)) {
                d = new DOMParser().parseFromString(t, "text/html");
                t = (d.body ? d.body.textContent : t);
            }
        }
        return xhr.status + " " + xhr.statusText + ": " + t.replace(/\s*\n\s*/g, "\n").trim();
    }

    // calls an operation of the set's service; args: the operation's arguments after cntx, in the contract's order
    function call(op, args, done) {
        var body = { cntx: page.cntx }, k, xhr = new XMLHttpRequest();
        for (k in args) { if (args.hasOwnProperty(k)) { body[k] = args[k]; } }
        xhr.open("POST", page.service + op, true);
        xhr.setRequestHeader("Content-Type", "application/json; charset=utf-8");
        xhr.onreadystatechange = function () {
            var r;
            if (xhr.readyState !== 4) { return; }
            if (xhr.status >= 200 && xhr.status < 300) {
                error("");
                r = xhr.responseText ? JSON.parse(xhr.responseText) : null;
                done(r !== null && typeof r === "object" && (op + "Result") in r ? r[op + "Result"] : r);
            } else {
                error(op + " failed: " + errorText(xhr));
            }
        };
        xhr.send(toJson(body));
    }

    function withSet(filter, done) {
        call("GetSetInfo", { filter: filter || null }, function (s) {
            set = s;
            done(s);
        });
    }

    // a value as shown: dates ("/Date(ms+zone)/") in ISO form, UTC
    function fmt(v) {
        var m = typeof v === "string" && /^\/Date\((-?\d+)([+-]\d{4})?\)\/$/.exec(v);
        if (m) { return new Date(+m[1]).toISOString(); }
        return v === null || v === undefined ? "" : String(v);
    }

    function cut(s) { return s.length > 120 ? s.substring(0, 120) + "\u2026" : s; }

    // a typed value read back into its JSON form; throws on a value that does not fit the field
    function parse(f, text, nullable) {
        var n;
        if (text === "" && nullable) { return null; }
        if (f.kind === "number") {
            n = Number(text);
            if (text === "" || isNaN(n)) { throw new Error(f.name + ": a number is needed"); }
            return n;
        }
        if (f.kind === "date") {
            n = Date.parse(text);
            if (isNaN(n)) { throw new Error(f.name + ": a date is needed (e.g. 2010-07-19T19:12:12Z)"); }
            return "/Date(" + n + ")/";
        }
        return text;
    }

    function keyQuery(item) {
        return page.keys.map(function (k) { return k.name + "=" + encodeURIComponent(item[k.name]); }).join("&");
    }

    function keyText(item) {
        return page.keys.map(function (k) { return k.name + "=" + item[k.name]; }).join(", ");
    }

    function entityLink(item) {
        var a = el("a", keyText(item));
        a.href = page.root + page.set + "/LoadEntityView?" + keyQuery(item);
        return a;
    }

    // a table of items, one column per field; first(cell, item) fills a leading cell of each row
    function table(items, first) {
        var t = el("table", null, "items"), tr = el("tr");
        tr.appendChild(el("th"));
        page.fields.forEach(function (f) { tr.appendChild(el("th", f.name)); });
        t.appendChild(tr);
        items.forEach(function (item) {
            var r = el("tr"), c = el("td");
            first(c, item);
            r.appendChild(c);
            page.fields.forEach(function (f) { r.appendChild(el("td", cut(fmt(item[f.name])))); });
            t.appendChild(r);
        });
        return t;
    }

    // one item: a row per field
    function details(item) {
        var t = el("table", null, "entity");
        page.fields.forEach(function (f) {
            var r = el("tr");
            r.appendChild(el("th", f.name));
            r.appendChild(el("td", fmt(item[f.name])));
            t.appendChild(r);
        });
        return t;
    }

    // a form with an input per field (fields: the ones to show); read() gives the values typed, as JSON values
    function form(container, fields) {
        var inputs = {};
        clear(container);
        fields.forEach(function (f) {
            var row = el("div", null, "field"), label = el("label", f.name), input;
            if (f.kind === "bool") {
                input = el("input");
                input.type = "checkbox";
            } else if (f.kind === "string") {
                input = el("textarea");
                input.rows = 2;
            } else {
                input = el("input");
                input.type = "text";
            }
            input.name = f.name;
            inputs[f.name] = input;
            row.appendChild(label);
            row.appendChild(input);
            container.appendChild(row);
        });
        return {
            fill: function (item) {
                fields.forEach(function (f) {
                    if (f.kind === "bool") { inputs[f.name].checked = !!item[f.name]; } else { inputs[f.name].value = fmt(item[f.name]); }
                });
            },
            read: function (into) {
                fields.forEach(function (f) {
                    var input = inputs[f.name];
                    if (f.kind === "bool") {
                        into[f.name] = input.checked;
                    } else if (input.value !== "" || into[f.name] !== undefined) {
                        into[f.name] = parse(f, input.value, f.nullable);
                    }
                });
                return into;
            }
        };
    }

    // AddOrUpdateEntities of one item; shows what the service did, from the update-status bits (2: updated, 1: added)
    function save(item, done) {
        call("AddOrUpdateEntities", { set: set, entities: [item] }, function (r) {
            var res = r && ((r.ChangedEntities && r.ChangedEntities[0]) || (r.ConflictEntities && r.ConflictEntities[0]));
            var msgs = r && r.OpMsgs ? r.OpMsgs.join("; ") : "";
            if (r && r.ConflictEntities && r.ConflictEntities.length) {
                error("Not saved, conflicting item: " + keyText(res.ConflictItem || res.UpdatedItem) + (msgs ? " (" + msgs + ")" : ""));
            } else {
                message((res && (res.OpStatus & 2) ? "Updated " + keyText(res.UpdatedItem || item)
                    : res && (res.OpStatus & 1) ? "Added " + keyText(res.UpdatedItem || item)
                    : "Not changed (status " + (res ? res.OpStatus : "?") + ")") + (msgs ? ": " + msgs : ""));
            }
            if (done) { done(res); }
        });
    }

    // MainView, SelectView, EditView: the set's items (those matching the page's filter), page by page
    function listView(mode) {
        var pages = [], lastBlock = false, current = -1, selected = {}, editor = null, editing = null;

        function pager() {
            var p = clear($("pager"));
            pages.forEach(function (pg, i) {
                var a = el("a", String(i + 1), i === current ? "current" : "");
                a.href = "#";
                a.onclick = function () { showPage(i); return false; };
                p.appendChild(a);
            });
            if (!lastBlock) { p.appendChild(button("more pages", nextBlock)); }
        }

        function nextBlock() {
            var prev = pages.length ? pages[pages.length - 1].LastItem : null;
            call("NextPageBlock", { set: set, qexpr: null, prevlast: prev }, function (b) {
                pages = pages.concat((b && b.Pages) || []);
                lastBlock = !b || b.IsLastBlock || !b.Pages || b.Pages.length === 0;
                if (current < 0 && pages.length) { showPage(0); } else { pager(); }
                if (!pages.length) { clear($("list")).appendChild(el("p", "No items.")); }
            });
        }

        function showSelected() {
            var k, l = [];
            for (k in selected) { if (selected.hasOwnProperty(k)) { l.push(k); } }
            $("selected").textContent = l.length ? "Selected: " + l.join(" | ") : "Nothing selected.";
        }

        function first(c, item) {
            var box;
            if (mode === "select") {
                box = el("input");
                box.type = "checkbox";
                box.checked = selected.hasOwnProperty(keyText(item));
                box.onchange = function () {
                    if (box.checked) { selected[keyText(item)] = item; } else { delete selected[keyText(item)]; }
                    showSelected();
                };
                c.appendChild(box);
            }
            c.appendChild(entityLink(item));
            if (mode === "edit") {
                c.appendChild(button("Edit", function () {
                    editing = item;
                    $("editor-title").textContent = "Edit " + keyText(item);
                    $("edit-area").style.display = "";
                    editor.fill(item);
                }));
            }
        }

        function showPage(i) {
            current = i;
            pager();
            call("GetPageItems", { set: set, qexpr: null, prevlast: i > 0 ? pages[i - 1].LastItem : null }, function (items) {
                clear($("list")).appendChild(items && items.length ? table(items, first) : el("p", "No items."));
            });
        }

        if (mode === "select") { showSelected(); }
        if (mode === "edit") {
            editor = form($("editor"), page.fields);
            $("save").onclick = function () {
                var item;
                if (!editing) { return; }
                try {
                    item = editor.read(JSON.parse(JSON.stringify(editing)));
                } catch (e) {
                    error(e.message);
                    return;
                }
                item.IsEntityChanged = true;
                // a changed field that has an Is{Field}Modified / Is{Field}Loaded member says so (the repositories look at them)
                page.fields.forEach(function (f) {
                    if (JSON.stringify(item[f.name]) !== JSON.stringify(editing[f.name])) {
                        if (("Is" + f.name + "Modified") in item) { item["Is" + f.name + "Modified"] = true; }
                        if (("Is" + f.name + "Loaded") in item) { item["Is" + f.name + "Loaded"] = true; }
                    }
                });
                save(item, function () { showPage(current); });
            };
        }
        withSet(page.filter, function (s) {
            $("setinfo").textContent = (s ? s.EntityCount : 0) + " items" + (page.filter ? " matching " + page.filter : "");
            nextBlock();
        });
        return { selected: function () { return selected; } };
    }

    // LoadEntityView, EntityView: the item with the given key values (in the order of page.keys)
    function loadEntity(values) {
        var args = {};
        page.keys.forEach(function (k, i) { args[k.arg] = values[i]; });
        call("LoadEntityByKey", args, function (item) {
            var e = clear($("entity")), texts;
            if (!item) {
                e.appendChild(el("p", "No " + page.set + " with " + page.keys.map(function (k, i) { return k.name + "=" + values[i]; }).join(", ") + "."));
                return;
            }
            // the texts the service leaves out of the item (Is{Field}Loaded false) come from LoadEntity{Field}, one by one
            texts = page.fields.filter(function (f) { return item["Is" + f.name + "Loaded"] === false; });
            (function next() {
                var f = texts.shift();
                if (!f) {
                    e.appendChild(details(item));
                    return;
                }
                call("LoadEntity" + f.name, args, function (text) {
                    item[f.name] = text;
                    item["Is" + f.name + "Loaded"] = true;
                    next();
                });
            }());
        });
    }

    function loadEntityView() {
        loadEntity(page.keys.map(function (k) { return k.value; }));
    }

    function entityView() {
        var keyForm = form($("keys"), page.keys);
        $("load").onclick = function () {
            var v;
            try {
                v = keyForm.read({});
            } catch (e) {
                error(e.message);
                return;
            }
            loadEntity(page.keys.map(function (k) { return v[k.name]; }));
        };
    }

    function newEntity() {
        var editor = form($("editor"), page.fields);
        withSet(null, function () { });
        $("save").onclick = function () {
            var typed, item = {};
            try {
                typed = editor.read({});
            } catch (e) {
                error(e.message);
                return;
            }
            // data members in the serializer's order (alphabetical)
            Object.keys(typed).sort().forEach(function (k) { item[k] = typed[k]; });
            save(item, function (res) {
                var r = clear($("result"));
                if (res && res.UpdatedItem) {
                    r.appendChild(el("span", "Added: "));
                    r.appendChild(entityLink(res.UpdatedItem));
                }
            });
        };
    }

    // QueryComposer: order and filter tokens chosen among the ones the service offers next; QueryDatabase runs them
    function queryComposer() {
        var sorters = [], filters = [], filterOps = [], timer = null, input = $("filter-input");

        function qexpr() { return { FilterTks: filters.slice(0), OrderTks: sorters.slice(0) }; }

        function tokens(id, list) {
            var e = clear($(id));
            list.forEach(function (t) { e.appendChild(el("span", t.DisplayAs || t.TkName, "token")); });
        }

        function options(id, list, pick) {
            var e = clear($(id));
            (list || []).forEach(function (t) {
                var b = button(t.DisplayAs || t.TkName, function () { pick(t); });
                b.title = t.TkName + (t.TkType ? " (" + t.TkType + ")" : "");
                e.appendChild(b);
            });
        }

        function refreshSorters() {
            tokens("sorters", sorters);
            call("GetNextSorterOps", { sorters: sorters.slice(0) }, function (o) {
                options("sorter-ops", o && o.Options, function (t) { sorters.push(t); refreshSorters(); });
                $("sorter-expr").textContent = o && o.CurrentExpr ? o.CurrentExpr : "";
            });
            refreshFilters();
        }

        function refreshFilters() {
            tokens("filters", filters);
            askFilterOps();
        }

        function askFilterOps() {
            if (!sorters.length) {
                filterOps = [];
                clear($("filter-ops")).appendChild(el("span", "Choose an order first."));
                return;
            }
            call("GetNextFilterOps", { qexpr: qexpr(), tkstr: input.value }, function (o) {
                filterOps = (o && o.Options) || [];
                options("filter-ops", filterOps, take);
                $("hint").textContent = (o && o.Hint ? o.Hint : "") + (o && o.QuoteVal ? " (quoted)" : "");
                $("filter-expr").textContent = o && o.CanBeClosed ? "complete" + (o.CurrentExpr ? ": " + o.CurrentExpr : "") : "";
            });
        }

        function take(t) {
            filters.push(t);
            input.value = "";
            refreshFilters();
            input.focus();
        }

        input.oninput = function () {
            clearTimeout(timer);
            timer = setTimeout(askFilterOps, 250);
        };
        input.onkeydown = function (e) {
            var v = input.value.trim(), same;
            if (e.key === "Enter") {
                e.preventDefault();
                same = filterOps.filter(function (t) { return t.TkName === v; });
                if (same.length) { take(same[0]); } else if (filterOps.length === 1) { take(filterOps[0]); } else if (!filterOps.length && v) { take({ TkName: v }); }
            } else if (e.key === "Backspace" && input.value === "" && filters.length) {
                filters.pop();
                refreshFilters();
            }
        };
        $("sorter-clear").onclick = function () { sorters = []; refreshSorters(); };
        $("filter-back").onclick = function () { filters.pop(); refreshFilters(); };
        $("filter-clear").onclick = function () { filters = []; input.value = ""; refreshFilters(); };
        $("run").onclick = function () {
            call("QueryDatabase", { set: set, qexpr: qexpr() }, function (items) {
                items = items || [];
                $("count").textContent = items.length + " items";
                clear($("list")).appendChild(table(items, function (c, item) { c.appendChild(entityLink(item)); }));
            });
        };
        withSet(null, function (s) {
            if (s && s.Sorters && s.Sorters.length) { sorters.push(s.Sorters[0]); }
            refreshSorters();
        });
    }

    return {
        call: call,
        listView: listView,
        loadEntityView: loadEntityView,
        entityView: entityView,
        newEntity: newEntity,
        queryComposer: queryComposer
    };
}());
