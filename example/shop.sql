-- An example SQLite database: sqlite3 /tmp/shop.sqlite < example/shop.sql
CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, City varchar(20), Credit decimal(10,2), Joined date, Active boolean, Note);
CREATE TABLE Orders (Id INTEGER PRIMARY KEY, CustomerId integer NOT NULL REFERENCES Customers(Id), Total real, Placed datetime);
INSERT INTO Customers VALUES (1, 'Ann', 'Oslo', 100.25, '2024-01-05', 1, 'first'), (2, 'Bob', 'Rome', 5.5, '2023-02-01', 0, NULL);
INSERT INTO Orders VALUES (1, 1, 20.5, '2024-02-01'), (2, 1, 7, '2024-03-01'), (3, 2, 99.9, '2024-04-01');
CREATE TRIGGER trgOrders AFTER INSERT ON Orders BEGIN UPDATE Customers SET Active = 1 WHERE Id = NEW.CustomerId; END;
CREATE VIEW BigOrders AS SELECT o.Id, c.Name, o.Total FROM Orders o INNER JOIN Customers c ON o.CustomerId = c.Id WHERE o.Total > 10;
CREATE VIEW CityTotals AS SELECT c.City, SUM(o.Total) FROM Customers c INNER JOIN Orders o ON c.Id = o.CustomerId GROUP BY c.City;
