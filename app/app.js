// The workspace page: one section at a time, chosen by location.hash.
(function () {
  "use strict";
  var sections = ["home", "updates", "settings"];
  // chrome.webview exists only inside the desktop window.
  var host = window.chrome && window.chrome.webview;
  var preferences = null;

  function element(id) { return document.getElementById(id); }

  function post(message) { host.postMessage(message); }

  function send(method, path, body) {
    var options = { method: method, headers: { "X-Daldetra-Local": preferences.integration } };
    if (body !== undefined) {
      options.headers["Content-Type"] = "application/json";
      options.body = JSON.stringify(body);
    }
    return fetch(path, options).then(function (response) {
      return response.json().catch(function () { return {}; }).then(function (data) {
        if (!response.ok) throw new Error(data.message || "The request was refused (" + response.status + ").");
        return data;
      });
    });
  }

  function loadUpdates() {
    var list = element("updates-list");
    var status = element("updates-status");
    status.textContent = "Loading…";
    send("GET", "/api/v1/updates").then(function (rows) {
      status.textContent = rows.length ? "" : "There are no announcements.";
      list.textContent = "";
      rows.sort(function (a, b) { return (Date.parse(b.date) || 0) - (Date.parse(a.date) || 0); });
      rows.forEach(function (row) {
        var article = document.createElement("article");
        var title = document.createElement("h3");
        title.textContent = (row.isImportant ? "★ " : "") + row.title;
        var date = document.createElement("time");
        date.textContent = row.date ? new Date(row.date).toLocaleString() : "";
        var body = document.createElement("p");
        body.textContent = row.body;
        article.append(title, date, body);
        if (host) {
          var copy = document.createElement("button");
          copy.textContent = "Copy";
          copy.onclick = function () { post("copy:" + row.title + "\n\n" + row.body); };
          article.append(copy);
        }
        list.append(article);
      });
    }).catch(function (error) {
      status.textContent = error.message;
    });
  }

  function show() {
    var current = location.hash.slice(1);
    if (sections.indexOf(current) < 0) current = "home";
    sections.forEach(function (name) { element(name).hidden = name !== current; });
    Array.prototype.forEach.call(document.querySelectorAll("nav a"), function (link) {
      link.className = link.getAttribute("data-section") === current ? "current" : "";
    });
    if (current === "updates" && preferences) loadUpdates();
  }

  element("notifications").onchange = function () {
    var box = this;
    var wanted = box.checked;
    box.disabled = true;
    element("settings-status").textContent = "";
    send("POST", "/desktop/preferences", { notifications: wanted }).then(function () {
      preferences.notifications = wanted;
    }).catch(function () {
      box.checked = !wanted;
      element("settings-status").textContent = "The setting could not be changed.";
    }).then(function () { box.disabled = false; });
  };

  window.addEventListener("hashchange", show);
  show();
  fetch("/desktop/preferences").then(function (response) { return response.json(); }).then(function (data) {
    preferences = data;
    element("notifications").checked = data.notifications;
    element("notifications").disabled = false;
    if (host && data.origin) {
      var company = element("company");
      company.hidden = false;
      company.onclick = function () { post("open:" + data.origin + "/"); };
    }
    show();
  }).catch(function () {
    element("settings-status").textContent = "The desktop app did not answer.";
  });
})();
