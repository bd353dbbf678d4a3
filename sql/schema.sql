-- Tables of TordaRix and appSolutionRS (Microsoft SQL Server, T-SQL), with the rows the program needs to start:
-- one company, its first user (20123456789, password in the README) with an ADMIN-RS role, and the menu.

CREATE TABLE secEmpresa (
    idEmpresa int NOT NULL PRIMARY KEY,
    Nombre varchar(100) NOT NULL,
    Cuit varchar(11) NULL
);

-- idParam 900: companies a company works for (Texto = idEmpresa); 905: country (AR, PY);
-- 906: payslip sequences (idOrden = sequence, Numerico, Texto); 2002: TSA URL in Texto.
CREATE TABLE secParam (
    idEmpresa int NOT NULL,
    idParam int NOT NULL,
    idOrden int NOT NULL,
    Numerico decimal(18,2) NULL,
    Texto varchar(200) NULL
);

CREATE TABLE secUsuarios (
    idUser varchar(20) NOT NULL PRIMARY KEY,
    Nombre varchar(100) NOT NULL,
    Clave varchar(200) NOT NULL,
    idEmpresa int NOT NULL,
    Comportamiento varchar(20) NOT NULL
);

CREATE TABLE secRoles (
    idRoles int NOT NULL PRIMARY KEY,
    Rol varchar(50) NOT NULL
);

CREATE TABLE secRolUsr (
    idRoles int NOT NULL,
    idUser varchar(20) NOT NULL,
    PRIMARY KEY (idRoles, idUser)
);

-- Menu options: a group has idOpcSuperior 0; Procedimiento of a child reads Assembly#Page.
CREATE TABLE secOpciones (
    idOpcion int NOT NULL PRIMARY KEY,
    idOpcSuperior int NOT NULL,
    Nombre varchar(100) NOT NULL,
    Procedimiento varchar(200) NULL,
    Sistema varchar(10) NOT NULL,
    Visibilidad char(1) NOT NULL
);

CREATE TABLE secRolApp (
    idRoles int NOT NULL,
    idOpcion int NOT NULL,
    PRIMARY KEY (idRoles, idOpcion)
);

-- reDate is yyyymm; reSigned 'N' while the period waits for its signature.
CREATE TABLE cynovo_PayCheck (
    reCompany int NOT NULL,
    reNroCuit decimal(11,0) NOT NULL,
    reDate int NOT NULL,
    reType char(1) NOT NULL,
    reSequence int NOT NULL,
    reSigned char(1) NOT NULL
);

CREATE TABLE indise_PayCheck (
    reCompany int NOT NULL,
    reNroCuit decimal(11,0) NOT NULL,
    reDate int NOT NULL,
    reType char(1) NOT NULL,
    reSequence int NOT NULL,
    reSigned char(1) NOT NULL
);

CREATE TABLE cynovo_AuditRSlog (
    auDateTime datetime NOT NULL,
    auCompany int NOT NULL,
    auUser varchar(20) NOT NULL,
    auProcess varchar(100) NOT NULL,
    auFunction varchar(100) NOT NULL
);

INSERT INTO secEmpresa (idEmpresa, Nombre, Cuit) VALUES (1, 'Empresa Inicial', '30712345679');
INSERT INTO secParam (idEmpresa, idParam, idOrden, Numerico, Texto) VALUES (1, 900, 1, NULL, '1');

INSERT INTO secRoles (idRoles, Rol) VALUES (1, 'FIRCPY');
INSERT INTO secUsuarios (idUser, Nombre, Clave, idEmpresa, Comportamiento)
VALUES ('20123456789', 'Administrador', 'RMeUgvpvW2vnzQhTsm09O4qm5uzJzQ6r9nmvt6n/ihUsBSW4TBGb4Ia1K8cHZprkoj7YDoDPXD1vPDy3tot45ZqmZmNarf4=', 1, 'ADMIN-RS');
INSERT INTO secRolUsr (idRoles, idUser) VALUES (1, '20123456789');

INSERT INTO secOpciones (idOpcion, idOpcSuperior, Nombre, Procedimiento, Sistema, Visibilidad) VALUES (10, 0, 'Recibos de sueldo', '', 'RS', 'A');
INSERT INTO secOpciones (idOpcion, idOpcSuperior, Nombre, Procedimiento, Sistema, Visibilidad) VALUES (11, 10, 'Separar y renombrar recibos', 'appSolutionRS#Page_SplitPDF', 'RS', 'A');
INSERT INTO secOpciones (idOpcion, idOpcSuperior, Nombre, Procedimiento, Sistema, Visibilidad) VALUES (20, 0, 'Auditoría', '', 'RS', 'A');
INSERT INTO secOpciones (idOpcion, idOpcSuperior, Nombre, Procedimiento, Sistema, Visibilidad) VALUES (21, 20, 'Registro de procesos', 'appSolutionRS#Page_AuditProcess', 'RS', 'A');
INSERT INTO secRolApp (idRoles, idOpcion) VALUES (1, 10);
INSERT INTO secRolApp (idRoles, idOpcion) VALUES (1, 11);
INSERT INTO secRolApp (idRoles, idOpcion) VALUES (1, 20);
INSERT INTO secRolApp (idRoles, idOpcion) VALUES (1, 21);
